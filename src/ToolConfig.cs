using System;

internal sealed class ToolConfig
{
	internal static ToolConfig GetInstance()
	{
		throw new NotImplementedException();
	}

	internal static int GetRetryCount()
	{
		throw new NotImplementedException();
	}

	internal static bool IsLoggingEnabled()
	{
		throw new NotImplementedException();
	}

	internal static bool IsDebugBuild()
	{
		throw new NotImplementedException();
	}

	internal static bool IsVerboseMode()
	{
		throw new NotImplementedException();
	}

	internal static bool IsStopRequested()
	{
		throw new NotImplementedException();
	}

	internal static bool IsSkipValidation()
	{
		throw new NotImplementedException();
	}

	internal static bool IsInitialized()
	{
		throw new NotImplementedException();
	}

	internal static bool IsTestRun()
	{
		throw new NotImplementedException();
	}
}
