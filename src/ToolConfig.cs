/*
 * Reads a retry count and several on/off switches from the application settings into one lazily
 * created instance, whose static getters then read its fields. GetInstance must run before any
 * getter, because the getters dereference the instance directly and throw NullReferenceException
 * while it is null. ReleaseInstance drops the instance, so the next GetInstance reads the settings
 * again. IsTestRun reads its setting on every call, with or without an instance.
 */
using System.Configuration;

/// <summary>
/// The tool's settings, read once from the application settings. Module1.ca releases the instance
/// when the process exits.
/// </summary>
internal sealed class ToolConfig
{
	private static ToolConfig instance;

	private readonly int retryCount;

	private readonly bool loggingEnabled;

	private readonly bool debugBuild;

	private readonly bool verboseMode;

	private readonly bool stopRequested;

	private readonly bool skipValidation;

	private ToolConfig()
	{
		// A missing or non-integer value, such as "3x", leaves the count at 0.
		int.TryParse(ConfigurationManager.AppSettings["RetryCount"], out this.retryCount);
		this.loggingEnabled = ReadFlag("LoggingEnabled");
		this.debugBuild = ReadFlag("DebugBuild");
		this.verboseMode = ReadFlag("VerboseMode");
		this.stopRequested = ReadFlag("StopRequested");
		this.skipValidation = ReadFlag("SkipValidation");
	}

	/// <summary>
	/// An absent or unreadable setting is false.
	/// </summary>
	private static bool ReadFlag(string key)
	{
		bool value;
		return bool.TryParse(ConfigurationManager.AppSettings[key], out value) && value;
	}

	internal static ToolConfig GetInstance()
	{
		if (instance == null)
		{
			instance = new ToolConfig();
			// This runs once per created instance, so it runs again after ReleaseInstance and a
			// fresh GetInstance.
			Module1.RegisterCallback();
		}
		return instance;
	}

	internal static void ReleaseInstance()
	{
		instance = null;
	}

	internal static int GetRetryCount()
	{
		return instance.retryCount;
	}

	internal static bool IsLoggingEnabled()
	{
		return instance.loggingEnabled;
	}

	internal static bool IsDebugBuild()
	{
		return instance.debugBuild;
	}

	internal static bool IsVerboseMode()
	{
		return instance.verboseMode;
	}

	internal static bool IsStopRequested()
	{
		return instance.stopRequested;
	}

	internal static bool IsSkipValidation()
	{
		return instance.skipValidation;
	}

	internal static bool IsInitialized()
	{
		return instance != null;
	}

	internal static bool IsTestRun()
	{
		return ReadFlag("TestRun");
	}
}
