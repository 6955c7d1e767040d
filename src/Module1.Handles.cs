/*
 * Low-level helpers that read and write fixed memory layouts through raw pointers, with every
 * pointer stored and read as a 32-bit int, so these layouts hold only for a 32-bit address space.
 * KeyRef handles point to a shared 12-byte block: wide text at offset 0, a lazily built narrow
 * copy at 4, and a reference count at 8 that starts at 1. Create, copy and assign go through that
 * count, and ReleaseBlock is the single place that frees a block. AnsiString values keep a 16-byte
 * inline buffer or a heap pointer at offset 0, the length at 16 and the capacity at 20. The
 * remaining helpers null-check handles, expose tree-node and flag fields by offset, and wrap GC
 * handles that hold an XPathNavigator.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml.XPath;

internal partial class Module1
{
  internal static unsafe void NoOp(void* bhp, void* bhq)
  {
  }

  /// <summary>
  /// Compares the two GUIDs as four 32-bit words and returns 1 only if all four match, otherwise 0.
  /// </summary>
  internal static unsafe int GuidsEqual(Guid* bhp, Guid* bhq)
  {
    if (*(int*)bhp == *(int*)bhq && *(int*)((nint)bhp + 4) == *(int*)((nint)bhq + 4) && *(int*)((nint)bhp + 8) == *(int*)((nint)bhq + 8) && *(int*)((nint)bhp + 12) == *(int*)((nint)bhq + 12))
      return 1;
    return 0;
  }

  /// <summary>
  /// One specific failure code (E_OUTOFMEMORY) raises OutOfMemoryException before the general
  /// ThrowComError path.
  /// </summary>
  internal static void ThrowIfFailed(int bhp)
  {
    if (bhp == -2147024882)
      throw new OutOfMemoryException();
    ThrowComError(bhp);
  }

  /// <summary>
  /// A null handle yields null. Otherwise the text is copied with the length reported by
  /// GetBstrByteLength.
  /// </summary>
  internal static unsafe char* GetStringPointer(BstrHandle* bhp)
  {
    // The handle's first int is the text pointer. When it is nonzero it is used both as the copy
    // source and to measure the byte length.
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      return (char*) 0;

    if (bhq != 0u)
      return AllocBstrBytes((sbyte*) *(int*)bhp, GetBstrByteLength((char*) bhq));

    return AllocBstrBytes((sbyte*) 0, 0u);
  }

  internal static unsafe void ReleaseBstr(BstrHandle* bhp)
  {
    FreeBstr((uint) *(int*)bhp);
  }

  /// <summary>
  /// Only zeroes the stored pointer. Whatever block it held is not released, so calling this on a
  /// live handle drops that reference without decrementing its count.
  /// </summary>
  internal static unsafe KeyRef* ResetHandle(KeyRef* bhp)
  {
    *(int*)bhp = 0;
    return bhp;
  }

  /// <summary>
  /// Shares the source's block rather than copying the text. The count at offset 8 is raised so
  /// that each handle holding the block accounts for one release.
  /// </summary>
  internal static unsafe KeyRef* CopyHandle(KeyRef* bhp, KeyRef* bhq)
  {
    int bhr = *(int*)bhq;
    *(int*)bhp = bhr;
    if (bhr != 0)
      IncrementRefCount((int*) (bhr + 8));

    return bhp;
  }

  /// <summary>
  /// Builds a new block with an empty narrow cache and a count of 1, filled from the narrow text.
  /// The target handle's previous value is overwritten without being released.
  /// </summary>
  internal static unsafe KeyRef* CreateAnsi(KeyRef* bhp, sbyte* bhq)
  {
    KeyRef.StringBlock* bhr = (KeyRef.StringBlock*) AllocateMemory(12u);
    // The flag is set only once the block is fully built. If AnsiToBstr throws first, the finally
    // frees the block so it does not leak.
    bool bht = false;

    KeyRef.StringBlock* bhs;
    try
    {
      if (bhr != null)
      {
        *(int*)((nint) bhr + 4) = 0;
        *(int*)((nint) bhr + 8) = 1;
        *(int*)bhr = (int) AnsiToBstr(bhq);
        bhs = bhr;
        bht = true;
      }
      else
      {
        bhs = null;
        bht = true;
      }
    }
    finally
    {
      if (!bht)
        FreeMemory(bhr);
    }
    *(int*)bhp = (int) bhs;
    // The handle is written before this check, so after an allocation failure it holds 0 rather
    // than a stale pointer.
    if (bhs == null)
      ThrowComError(-2147024882);
    return bhp;
  }

  /// <summary>
  /// When the flag is true and the text is non-null, the text is copied. Otherwise the given
  /// pointer is stored as is, and the block then owns it: ReleaseBlock will FreeBstr it when the
  /// count reaches 0.
  /// </summary>
  internal static unsafe KeyRef* CreateWide(KeyRef* bhp, char* bhq, [MarshalAs(UnmanagedType.U1)] bool bhr)
  {
    KeyRef.StringBlock* bhs = (KeyRef.StringBlock*) AllocateMemory(12u);
    bool bhw = false;
    KeyRef.StringBlock* bht;
    try
    {
      if (bhs != null)
      {
        *(int*)((nint) bhs + 4) = 0;
        *(int*)((nint) bhs + 8) = 1;
        if (bhr && bhq != null)
        {
          char* bhu = AllocBstrBytes((sbyte*) bhq, GetBstrByteLength(bhq));
          *(int*)bhs = (int) bhu;
          // If ThrowComError throws here, the flag is still false, and the finally frees the
          // half-built block.
          if (bhu == null)
            ThrowComError(-2147024882);
        }
        else
          *(int*)bhs = (int) bhq;
        bht = bhs;
        bhw = true;
      }
      else
      {
        bht = null;
        bhw = true;
      }
    }
    finally
    {
      if (!bhw)
        FreeMemory(bhs);
    }
    *(int*)bhp = (int) bht;
    if (bht == null)
      ThrowComError(-2147024882);
    return bhp;
  }

  /// <summary>
  /// Gives up this handle's reference and zeroes it. The block itself survives while other handles
  /// still hold it.
  /// </summary>
  internal static unsafe void ReleaseStringHandle(KeyRef* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq != 0u)
    {
      ReleaseBlock((KeyRef.StringBlock*) bhq);
      *(int*)bhp = 0;
    }
  }

  /// <summary>
  /// Copy-assigns by sharing. The self check matters because without it, a handle assigned to
  /// itself could have its block freed by the release before its count was raised again.
  /// </summary>
  internal static unsafe KeyRef* MoveHandle(KeyRef* bhp, KeyRef* bhq)
  {
    if (bhp != bhq)
    {
      uint bhs = (uint) *(int*)bhp;
      if (bhs != 0u)
      {
        ReleaseBlock((KeyRef.StringBlock*) bhs);
        *(int*)bhp = 0;
      }
      int bhr = *(int*)bhq;
      *(int*)bhp = bhr;
      if (bhr != 0)
        IncrementRefCount((int*) (bhr + 8));
    }
    return bhp;
  }

  internal static unsafe KeyRef* AssignAnsi(KeyRef* bhp, sbyte* bhq)
  {
    // Before releasing anything, it checks whether the incoming pointer is this handle's own
    // narrow cache. Assigning a handle its own text would otherwise free that text and then read
    // freed memory.
    if (bhq != null)
    {
      uint bhs = (uint) *(int*)bhp;
      sbyte* bhv;
      if (bhs != 0u)
      {
        KeyRef.StringBlock* bht = (KeyRef.StringBlock*) bhs;
        // The narrow copy is built on first use and cached at offset 4, so the pointer comparison
        // also fills the cache.
        if (*(int*)((nint) bht + 4) == 0)
          *(int*)((nint) bht + 4) = (int) BstrToAnsi((char*) *(int*)bht);
        bhv = (sbyte*) *(int*)((nint) bht + 4);
      }
      else
        bhv = null;
      if (bhv == bhq)
        return bhp;
    }
    // Reached for a null source or a different pointer. The old reference is released before the
    // new block is built.
    uint bhs1 = (uint) *(int*)bhp;
    if (bhs1 != 0u)
    {
      ReleaseBlock((KeyRef.StringBlock*) bhs1);
      *(int*)bhp = 0;
    }
    KeyRef.StringBlock* bhr = (KeyRef.StringBlock*) AllocateMemory(12u);
    bool bhw = false;
    try
    {
      if (bhr != null)
      {
        *(int*)((nint) bhr + 4) = 0;
        *(int*)((nint) bhr + 8) = 1;
        *(int*)bhr = (int) AnsiToBstr(bhq);
      }
      else
        bhr = null;
      bhw = true;
    }
    finally
    {
      if (!bhw)
        FreeMemory(bhr);
    }
    *(int*)bhp = (int) bhr;
    if (bhr == null)
      ThrowComError(-2147024882);
    return bhp;
  }

  /// <summary>
  /// The new block is built from both the current handle and the source before the current block is
  /// released. The current block must still be alive while ConstructJoinedBlock reads it.
  /// </summary>
  internal static unsafe KeyRef* AssignHandle(KeyRef* bhp, KeyRef* bhq)
  {
    KeyRef.StringBlock* bhs = (KeyRef.StringBlock*) AllocateMemory(12u);
    bool bhu = false;
    KeyRef.StringBlock* bhr;
    try
    {
      if (bhs != null)
      {
        bhr = ConstructJoinedBlock(bhs, bhp, bhq);
        bhu = true;
      }
      else
      {
        bhr = null;
        bhu = true;
      }
    }
    finally
    {
      if (!bhu)
        FreeMemory(bhs);
    }
    // On failure the target handle is left unchanged, because the release below has not yet run.
    if (bhr == null)
      ThrowComError(-2147024882);
    uint bht = (uint) *(int*)bhp;
    if (bht != 0u)
    {
      ReleaseBlock((KeyRef.StringBlock*) bht);
      *(int*)bhp = 0;
    }
    *(int*)bhp = (int) bhr;
    return bhp;
  }

  /// <summary>
  /// Returns the cached narrow text, building it on first call. The pointer belongs to the block
  /// and is freed with it, so it stays valid only while some handle keeps the block.
  /// </summary>
  internal static unsafe sbyte* GetAnsiPointer(KeyRef* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    KeyRef.StringBlock* bhr;
    sbyte* bhs;
    if (bhq != 0u)
    {
      bhr = (KeyRef.StringBlock*) bhq;
      if (*(int*)((nint) bhr + 4) == 0)
        *(int*)((nint) bhr + 4) = (int) BstrToAnsi((char*) *(int*)bhr);
      bhs = (sbyte*) *(int*)((nint) bhr + 4);
    }
    else
      bhs = null;
    return bhs;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AreHandlesEqual(KeyRef* bhp, KeyRef* bhq)
  {
    return CompareKeys(bhp, bhq) == 0;
  }

  /// <summary>
  /// DecrementRefCount decrements the count at offset 8. The block, its wide text and its narrow
  /// cache are freed only when the count reaches 0. The remaining count is returned.
  /// </summary>
  internal static unsafe uint ReleaseBlock(KeyRef.StringBlock* bhp)
  {
    // The count is decremented even when the pointer is null, so callers pass only nonzero blocks.
    uint bhs = (uint) DecrementRefCount((int*)((nint) bhp + 8));
    if (bhs == 0u && bhp != null)
    {
      uint bhr = (uint) *(int*)bhp;
      if (bhr != 0u)
        FreeBstr(bhr);
      uint bhq = (uint) *(int*)((nint) bhp + 4);
      if (bhq != 0u)
        FreeMemory((void*) bhq);
      FreeMemory(bhp);
    }
    return bhs;
  }

  /// <summary>
  /// Compares the first min(length) UTF-16 units and returns the difference at the first mismatch.
  /// If all of those match, the shorter string sorts first. Example: "ab" vs "ac" returns 'b'-'c' =
  /// -1, and "ab" vs "abc" returns -1 from the length test.
  /// </summary>
  internal static unsafe int CompareBlocks(KeyRef.StringBlock* bhp, KeyRef.StringBlock* bhq)
  {
    uint bhw = GetBstrLength((char*) *(int*)bhp);
    uint bhu = GetBstrLength((char*) *(int*)bhq);
    uint bhr = bhw;
    if (bhw > bhu)
      bhr = bhu;
    char* bhs = (char*) *(int*)bhq;
    char* bht = (char*) *(int*)bhp;
    if (bhr > 0u)
    {
      while (true)
      {
        bhr--;
        ushort num2 = *(ushort*)bht;
        ushort num3 = *(ushort*)bhs;
        bhs = (char*) ((nint) bhs + 2);
        bht = (char*) ((nint) bht + 2);
        // Both pointers have already advanced, so the difference is read one unit back.
        if (num2 != num3)
          return (int) *(ushort*) ((nint) bht - 2) - (int) *(ushort*) ((nint) bhs - 2);
        if (bhr == 0u)
          break;
      }
    }
    if (bhw < bhu)
      return -1;
    return bhw != bhu ? 1 : 0;
  }

  /// <summary>
  /// The tag goes at offset 0 and the payload at offset 8. Tags 10 and 3 store the int unchanged.
  /// Tag 11 stores a 16-bit -1 for any nonzero input and 0 for zero. Example: input 5 with tag 11
  /// gives -1, and input 0 gives ~(-1) = 0.
  /// </summary>
  internal static unsafe Variant* InitVariant(Variant* bhp, int bhq, ushort bhr)
  {
    switch (bhr)
    {
      case 10:
        *(short*) bhp = 10;
        *(int*) ((nint) bhp + 8) = bhq;
        break;
      case 11:
        *(short*) bhp = 11;
        int num = -1;
        if (bhq == 0)
          num = ~num;
        *(short*) ((nint) bhp + 8) = (short) num;
        break;
      default:
        // Only tags 10, 11 and 3 are accepted. Any other tag raises a COM failure code.
        if (bhr != 3)
          ThrowComError(-2147024809);
        *(short*) bhp = 3;
        *(int*) ((nint) bhp + 8) = bhq;
        break;
    }
    return bhp;
  }

  internal static unsafe void ClearVariant(Variant* bhp)
  {
    ClearVariantBase((VariantBase*) bhp);
  }

  /// <summary>
  /// Compares bytes as unsigned values and returns -1, 0 or 1, never the difference. A zero count
  /// returns 0 without reading either buffer. Example: {1,5} vs {1,7} matches at the first byte and
  /// returns -1 at the second.
  /// </summary>
  internal static unsafe int CompareBytes(sbyte* bhp, sbyte* bhq, uint bhr)
  {
    uint bhw = bhr;
    sbyte* bhu = bhq;
    int bhv = 0;
    if (bhr != 0u)
    {
      byte num1 = *(byte*) bhp;
      byte num2 = *(byte*) bhq;
      // Keeps the distance between the two buffers so that advancing one pointer indexes both.
      int bhx = (int) ((nint) bhp - (nint) bhq);
      while (true)
      {
        if (num1 < num2)
        {
          bhv = -1;
          break;
        }
        if (num1 > num2)
        {
          bhv = 1;
          break;
        }
        // The count is tested before decrementing, so exactly bhr bytes are examined.
        if (bhw == 1u)
          break;
        bhw--;
        bhu = (sbyte*) ((nint) bhu + 1);
        num1 = *(byte*) (bhx + (nint) bhu);
        num2 = *(byte*) bhu;
      }
    }
    return bhv;
  }

  internal static unsafe sbyte* CopyBytes(sbyte* bhp, sbyte* bhq, uint bhr)
  {
    return (sbyte*) CopyMemory(bhp, bhq, bhr);
  }

  /// <summary>
  /// Returns 1 when all four 32-bit words equal one fixed GUID value, otherwise 0.
  /// </summary>
  internal static unsafe int IsUnknownGuid(Guid* bhp)
  {
    if (*(int*)bhp == 0 && *(int*)((nint) bhp + 4) == 0 && *(int*)((nint) bhp + 8) == 192 && *(int*)((nint) bhp + 12) == 1174405120)
      return 1;
    return 0;
  }

  internal static unsafe void RegisterCallback()
  {
    RegisterExitCallback((delegate*<void>) &ca);
  }

  internal static unsafe void ReleaseBstr(rt.a* bhp)
  {
    FreeBstr((uint) *(int*)bhp);
  }

  /// <summary>
  /// Bytes 40 through 46 of the state hold seven independent boolean flags, one per getter and
  /// setter pair. A getter treats any nonzero byte as true.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag40(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 40) != 0;
  }

  internal static unsafe void SetFlag40(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 40) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag41(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 41) != 0;
  }

  internal static unsafe void SetFlag41(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 41) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag42(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 42) != 0;
  }

  internal static unsafe void SetFlag42(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 42) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag43(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 43) != 0;
  }

  internal static unsafe void SetFlag43(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 43) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag44(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 44) != 0;
  }

  internal static unsafe void SetFlag44(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 44) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag45(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 45) != 0;
  }

  internal static unsafe void SetFlag45(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 45) = bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetFlag46(ComObjectState* bhp)
  {
    return *(byte*) ((nint) bhp + 46) != 0;
  }

  internal static unsafe void SetFlag46(ComObjectState* bhp, [MarshalAs(UnmanagedType.U1)] bool bhq)
  {
    *(bool*) ((nint) bhp + 46) = bhq;
  }

  /// <summary>
  /// Returns the address of a field embedded at offset 12. GetOwnerPointer, by contrast, loads the
  /// pointer stored at offset 32.
  /// </summary>
  internal static unsafe FlagHolder* GetInnerHandle(ComObjectState* bhp)
  {
    return (FlagHolder*) ((nint) bhp + 12);
  }

  internal static unsafe OwnerHandle* GetOwnerPointer(ComObjectState* bhp)
  {
    return (OwnerHandle*) *(int*) ((nint) bhp + 32);
  }

  internal static unsafe void DisposeStringListMap(ComWrapper* bhp)
  {
    ReleaseStringListMap((ComSlot*) bhp);
  }

  /// <summary>
  /// Allocates bhq plus an 8-byte header and pushes the block onto the pool's singly linked list:
  /// the header's first int takes the old head, and the pool takes the new block. The caller
  /// receives the address just past the header. Example: bhq = 24 allocates 32 bytes and returns
  /// block + 8.
  /// </summary>
  internal static unsafe void* AllocateBlock(MemoryPool* bhp, uint bhq)
  {
    MemoryPool.a* bhr1;
    uint bhs = 0;
    // Guards the +8 against wrapping. A request within 8 of uint.MaxValue fails through
    // ThrowIfFailed instead of allocating a tiny block.
    if (uint.MaxValue - bhq >= 8u)
      bhs = bhq + 8u;
    else
      ThrowIfFailed(-2147024362);
    bhr1 = (MemoryPool.a*) AllocateMemory(bhs);
    // A failed allocation returns null and leaves the pool's list unchanged.
    if (bhr1 == null)
      return null;
    *(int*)bhr1 = *(int*)bhp;
    *(int*)bhp = (int) bhr1;
    return (void*) ((nint) bhr1 + 8);
  }

  /// <summary>
  /// Each GetRequired helper reads the handle's pointer and raises the same COM failure code when
  /// it is 0. The Get helpers without "Required" return the pointer unchecked.
  /// </summary>
  internal static unsafe g5* GetRequiredGg(RequiredHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (g5*) bhq;
  }

  internal static unsafe na* GetRequiredRu(RuHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (na*) bhq;
  }

  internal static unsafe na** CastRuHandle(RuHandle* bhp)
  {
    return (na**) bhp;
  }

  internal static unsafe ay* GetRequiredA2(A2Handle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (ay*) bhq;
  }

  internal static unsafe kw* GetRequiredDu(DuHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (kw*) bhq;
  }

  internal static unsafe ql* GetRlPointer(RlHandle* bhp)
  {
    return (ql*) *(int*) bhp;
  }

  /// <summary>
  /// First sets the target to an empty inline string (capacity 15, length 0, terminator), then
  /// assigns the source's whole range from position 0 with uint.MaxValue as the count.
  /// </summary>
  internal static unsafe AnsiString* CloneString(AnsiString* bhp, AnsiString* bhq)
  {
    *(int*)((nint) bhp + 20) = 15;
    *(int*)((nint) bhp + 16) = 0;
    *(sbyte*) bhp = 0;
    AssignRange(bhp, bhq, 0u, uint.MaxValue);
    return bhp;
  }

  internal static unsafe AnsiString* ResetString(AnsiString* bhp)
  {
    *(int*)((nint) bhp + 20) = 15;
    *(int*)((nint) bhp + 16) = 0;
    *(sbyte*) bhp = 0;
    return bhp;
  }

  /// <summary>
  /// Resets the target, measures the null-terminated input by scanning to its terminator, and
  /// assigns that many bytes. Example: "abc" scans three bytes, giving a count of 3, and an empty
  /// input gives 0.
  /// </summary>
  internal static unsafe AnsiString* SetAnsiText(AnsiString* bhp, sbyte* bhq)
  {
    *(int*)((nint) bhp + 20) = 15;
    *(int*)((nint) bhp + 16) = 0;
    *(sbyte*) bhp = 0;
    sbyte* bhr = bhq;
    if (*bhq != 0)
    {
      do
      {
        bhr = (sbyte*) ((nint) bhr + 1);
      }
      while (*bhr != 0);
    }
    int num = (int) ((nint) bhr - (nint) bhq);
    AssignCounted(bhp, bhq, (uint) num);
    return bhp;
  }

  internal static unsafe AnsiString* CopyString(AnsiString* bhp, AnsiString* bhq)
  {
    return MoveString(bhp, bhq);
  }

  /// <summary>
  /// A capacity of 16 or more means offset 0 holds a heap pointer that must be freed. The reset
  /// leaves capacity 15, so a second call frees nothing.
  /// </summary>
  internal static unsafe void FreeString(AnsiString* bhp)
  {
    if (16u <= (uint) *(int*)((nint) bhp + 20))
      FreeMemory((void*) *(int*)bhp);
    *(int*)((nint) bhp + 20) = 15;
    *(int*)((nint) bhp + 16) = 0;
    *(sbyte*) bhp = 0;
  }

  /// <summary>
  /// Unlike SetAnsiText, this does not reset the target first, so the target must already hold an
  /// initialized string.
  /// </summary>
  internal static unsafe AnsiString* SetAnsiCopy(AnsiString* bhp, sbyte* bhq)
  {
    sbyte* bhr = bhq;
    if (*bhq != 0)
    {
      do
      {
        bhr = (sbyte*) ((nint) bhr + 1);
      }
      while (*bhr != 0);
    }
    int num = (int) ((nint) bhr - (nint) bhq);
    return AssignCounted(bhp, bhq, (uint) num);
  }

  /// <summary>
  /// The source's text is read from inline storage or the heap pointer by the capacity rule, then
  /// handed to FindCounted with its length.
  /// </summary>
  internal static unsafe uint CopySpan(AnsiString* bhp, AnsiString* bhq, uint bhr)
  {
    uint bht = (uint) *(int*)((nint) bhq + 16);
    sbyte* bhs;
    if (16u <= (uint) *(int*)((nint) bhq + 20))
      bhs = (sbyte*) *(int*)bhq;
    else
      bhs = (sbyte*) bhq;
    // The source's length at offset 16 bounds the search, so embedded zero bytes are included.
    return (uint) FindCounted(bhp, bhs, bhr, bht);
  }

  internal static unsafe CookieHandle* ResetCookie(CookieHandle* bhp)
  {
    *(int*)bhp = 0;
    return bhp;
  }

  internal static unsafe CookieTarget* GetCookieHandle(CookieHandle* bhp)
  {
    return (CookieTarget*) *(int*) bhp;
  }

  internal static unsafe CookieTarget* GetRequiredCookie(CookieHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (CookieTarget*) bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasCookie(CookieHandle* bhp)
  {
    return *(int*)bhp != 0;
  }

  internal static unsafe RbHandle* ResetRb(RbHandle* bhp)
  {
    *(int*)bhp = 0;
    return bhp;
  }

  internal static unsafe RbTarget* GetRbHandle(RbHandle* bhp)
  {
    return (RbTarget*) *(int*) bhp;
  }

  internal static unsafe RbTarget* GetRequiredRb(RbHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (RbTarget*) bhq;
  }

  /// <summary>
  /// A null output pointer returns a failure code and writes nothing. Otherwise the output receives
  /// 1 and the method returns 0.
  /// </summary>
  internal static unsafe int TrySetTrue(OutFlag* bhp, uint* bhq)
  {
    if (bhq == null)
      return -2147467261;
    *(int*)bhq = 1;
    return 0;
  }

  internal static unsafe Position* CopyFlHandle(FlagHolder* bhp, Position* bhq)
  {
    *(int*)bhq = *(int*)bhp;
    return bhq;
  }

  /// <summary>
  /// The int at the handle is the GCHandle's value. After Free it is zeroed so that later reads see
  /// no handle.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void FreeGcHandle(GcHandleRef* bhp)
  {
    IntPtr num = new IntPtr(*(int*)bhp);
    GCHandle gcHandle = (GCHandle) num;
    gcHandle.Free();
    *(int*)bhp = 0;
  }

  /// <summary>
  /// Retargets the existing GCHandle to the navigator without allocating a new handle.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe GcHandleRef* SetGcTarget(GcHandleRef* bhp, XPathNavigator bhq)
  {
    IntPtr num = new IntPtr(*(int*)bhp);
    GCHandle gcHandle = (GCHandle) num;
    gcHandle.Target = (object) bhq;
    return bhp;
  }

  /// <summary>
  /// The cast throws if the handle's target is some other type. A null target is returned as null.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe XPathNavigator GetGcTarget(GcHandleRef* bhp)
  {
    IntPtr num = new IntPtr(*(int*)bhp);
    GCHandle gcHandle = (GCHandle) num;
    return (XPathNavigator) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe XPathNavigator GetGcTargetSafe(GcHandleRef* bhp)
  {
    IntPtr num = new IntPtr(*(int*)bhp);
    GCHandle gcHandle = (GCHandle) num;
    return (XPathNavigator) gcHandle.Target;
  }

  internal static unsafe ClTarget* GetClHandle(ClHandle* bhp)
  {
    return (ClTarget*) *(int*) bhp;
  }

  internal static unsafe OfTarget* GetRequiredOf(OfHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (OfTarget*) bhq;
  }

  internal static unsafe N3Target* GetRequiredN3(N3Handle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (N3Target*) bhq;
  }

  internal static unsafe CvTarget* GetCvHandle(CvHandle* bhp)
  {
    return (CvTarget*) *(int*) bhp;
  }

  /// <summary>
  /// The count at offset 4 is incremented without any synchronization, and the new value is
  /// returned.
  /// </summary>
  internal static unsafe uint IncrementRefCounter(RefCounter* bhp)
  {
    *(int*)((nint) bhp + 4) = *(int*)((nint) bhp + 4) + 1;
    return (uint) *(int*)((nint) bhp + 4);
  }

  internal static unsafe OwTarget* GetRequiredOw(OwHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (OwTarget*) bhq;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasOw(OwHandle* bhp)
  {
    return *(int*)bhp != 0;
  }

  internal static unsafe PTarget* GetRequiredP(PHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (PTarget*) bhq;
  }

  internal static unsafe LcTarget* GetRequiredLc(LcHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (LcTarget*) bhq;
  }

  internal static unsafe Cursor* CopyHcTo(ComSlot* bhp, Cursor* bhq)
  {
    *(int*)bhq = *(int*)((nint) bhp + 4);
    return bhq;
  }

  internal static unsafe void DisposeHandleVector(Iterator* bhp)
  {
    ReleaseHandleVector(bhp);
  }

  /// <summary>
  /// The iterator keeps its begin pointer at offset 0 and its end pointer at offset 4. Each reader
  /// copies one of them into the cursor.
  /// </summary>
  internal static unsafe ValueCursor* ReadHandleVectorBegin(Iterator* bhp, ValueCursor* bhq)
  {
    *(int*)bhq = *(int*)bhp;
    return bhq;
  }

  internal static unsafe ValueCursor* ReadHandleVectorEnd(Iterator* bhp, ValueCursor* bhq)
  {
    *(int*)bhq = *(int*)((nint) bhp + 4);
    return bhq;
  }

  internal static unsafe PzTarget* GetRequiredPz(PzHandle* bhp)
  {
    uint bhq = (uint) *(int*)bhp;
    if (bhq == 0u)
      ThrowComError(-2147467261);
    return (PzTarget*) bhq;
  }

  internal static unsafe Offset* OffsetKf(Cursor* bhp)
  {
    return (Offset*) (*(int*) bhp + 12);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool StringListIteratorNotEquals(Handle8* bhp, Handle8* bhq)
  {
    return *(int*) bhp != *(int*) bhq;
  }

  internal static unsafe ValueTarget* ReadValueCursor(ValueCursor* bhp)
  {
    return (ValueTarget*) *(int*) bhp;
  }

  /// <summary>
  /// Moves forward by 4 bytes, which is one 32-bit pointer slot.
  /// </summary>
  internal static unsafe ValueCursor* AdvanceValueCursor(ValueCursor* bhp)
  {
    *(int*)bhp = *(int*)bhp + 4;
    return bhp;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool NotEqualPr(PrHandle* bhp, PrHandle* bhq)
  {
    return *(int*) bhp != *(int*) bhq;
  }

  internal static unsafe AnsiString* GetFzString(Position* bhp)
  {
    return (AnsiString*) (*(int*) bhp + 8);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool NotEqualFz(Position* bhp, Position* bhq)
  {
    return *(int*) bhp != *(int*) bhq;
  }

  /// <summary>
  /// Empties the target (freeing any heap buffer), then takes the source's contents. Heap text is
  /// taken by stealing the pointer, and inline text is copied as length+1 bytes so the terminator
  /// comes too. Example: an inline source of length 5 copies 6 bytes.
  /// </summary>
  internal static unsafe AnsiString* MoveString(AnsiString* bhp, AnsiString* bhq)
  {
    if (bhp != bhq)
    {
      if (16u <= (uint) *(int*)((nint) bhp + 20))
        FreeMemory((void*) *(int*)bhp);
      *(int*)((nint) bhp + 20) = 15;
      *(int*)((nint) bhp + 16) = 0;
      *(sbyte*) bhp = 0;
      if ((uint) *(int*)((nint) bhq + 20) < 16u)
        CopyMemory(bhp, bhq, (uint) (*(int*) ((nint) bhq + 16) + 1));
      else
      {
        *(int*)bhp = *(int*)bhq;
        *(int*)bhq = 0;
      }
      *(int*)((nint) bhp + 16) = *(int*)((nint) bhq + 16);
      *(int*)((nint) bhp + 20) = *(int*)((nint) bhq + 20);
      *(int*)((nint) bhq + 16) = 0;
      *(int*)((nint) bhq + 20) = 0;
    }
    return bhp;
  }

  internal static unsafe AnsiString* CloneStringSpan(AnsiString* bhp, AnsiString* bhq)
  {
    return AppendRange(bhp, bhq, 0u, uint.MaxValue);
  }

  internal static unsafe void FreeEv(EvHandle* bhp)
  {
    FreeMemory((void*) *(int*)bhp);
  }

  /// <summary>
  /// The comparator object is not read. The result is true when the first string's full range
  /// compares below the second's text.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsLessThan(StringLess* bhp, AnsiString* bhq, AnsiString* bhr)
  {
    uint bht = (uint) *(int*)((nint) bhr + 16);
    sbyte* bhs;
    if (16u <= (uint) *(int*)((nint) bhr + 20))
      bhs = (sbyte*) *(int*)bhr;
    else
      bhs = (sbyte*) bhr;
    return CompareRange(bhq, 0u, (uint) *(int*)((nint) bhq + 16), bhs, bht) < 0;
  }

  internal static unsafe void FreeM2(M2Handle* bhp)
  {
    FreeMemory((void*) *(int*)((nint) bhp + 4));
  }

  internal static unsafe AnsiString* NodeKey(nc.NcBlock* bhp)
  {
    return (AnsiString*) ((nint) bhp + 12);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool StringListIteratorEquals(Handle8* bhp, Handle8* bhq)
  {
    return *(int*) bhp == *(int*) bhq;
  }

  internal static unsafe nc.NcBlock* ReadStringListNodePtr(NcHandle* bhp)
  {
    return (nc.NcBlock*) *(int*) bhp;
  }

  internal static unsafe AnsiString* CopyIntoString(AnsiString* bhp, AnsiString* bhq)
  {
    return AssignRange(bhp, bhq, 0u, uint.MaxValue);
  }

  internal static unsafe AnsiString* AssignSpan(AnsiString* bhp, AnsiString* bhq)
  {
    return AppendRange(bhp, bhq, 0u, uint.MaxValue);
  }

  internal static unsafe void ReleaseK6(K6Handle* bhp, by.K6Block* bhq, uint bhr)
  {
    FreeMemory(bhq);
  }

  internal static unsafe Offset* NodeValue(nc.NcBlock* bhp)
  {
    return (Offset*) ((nint) bhp + 12);
  }

  internal static unsafe void FreeStringListNode(MfHandle* bhp, nc.NcBlock* bhq, uint bhr)
  {
    FreeMemory(bhq);
  }

  internal static unsafe void ReleaseR5(R5Handle* bhp, ValueTarget* bhq, uint bhr)
  {
    FreeMemory(bhq);
  }

  /// <summary>
  /// Returns true only for a non-null pointer inside [data, data+length), where data is the inline
  /// buffer or the heap pointer chosen by the capacity rule. Example: with data at 1000 and length
  /// 5, address 1004 is inside and 1005 is not.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsInsideBuffer(AnsiString* bhp, sbyte* bhq)
  {
    if (bhq != null)
    {
      sbyte* bhr;
      sbyte* bhs;
      uint bht = (uint) *(int*)((nint) bhp + 20);
      if (16u <= bht)
        bhs = (sbyte*) *(int*)bhp;
      else
        bhs = (sbyte*) bhp;
      if ((nuint) (nint) bhq >= (nuint) (nint) bhs)
      {
        if (16u <= bht)
          bhr = (sbyte*) *(int*)bhp;
        else
          bhr = (sbyte*) bhp;
        if ((nuint) (*(int*)((nint) bhp + 16) + (nint) bhr) > (nuint) (nint) bhq)
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Reads the head node pointer stored at offset 4 of the slot and returns the address of that
  /// head's field at offset 4, the same field NodeParent exposes.
  /// </summary>
  internal static unsafe nc.NcBlock** StringListRoot(ComSlot* bhp)
  {
    return (nc.NcBlock**) (*(int*)((nint) bhp + 4) + 4);
  }

  /// <summary>
  /// Node layout: left at 0, parent at 4, right at 8, key at 12, a color byte at 56 and a
  /// nil-marker byte at 57.
  /// </summary>
  internal static unsafe sbyte* NodeColor(nc.NcBlock* bhp)
  {
    return (sbyte*) ((nint) bhp + 56);
  }

  internal static unsafe sbyte* NodeIsNil(nc.NcBlock* bhp)
  {
    return (sbyte*) ((nint) bhp + 57);
  }

  internal static unsafe nc.NcBlock** NodeLeft(nc.NcBlock* bhp)
  {
    return (nc.NcBlock**) bhp;
  }

  internal static unsafe nc.NcBlock** NodeParent(nc.NcBlock* bhp)
  {
    return (nc.NcBlock**) ((nint) bhp + 4);
  }

  internal static unsafe nc.NcBlock** NodeRight(nc.NcBlock* bhp)
  {
    return (nc.NcBlock**) ((nint) bhp + 8);
  }

  internal static unsafe Handle8* AdvanceStringListIterator(Handle8* bhp)
  {
    NextStringListNode((NcHandle*) bhp);
    return bhp;
  }

  /// <summary>
  /// Writes the sum only when it fits in 32 bits. Otherwise it returns a failure code and leaves
  /// the output untouched. Example: 0xFFFFFFF0 + 0x20 fails.
  /// </summary>
  internal static unsafe int AddUintChecked(uint* bhp, uint bhq, uint bhr)
  {
    if (uint.MaxValue - bhq < bhr)
      return -2147024362;
    *(int*)bhp = (int) (bhq + bhr);
    return 0;
  }

  internal static unsafe void ReleaseR6(R6Handle* bhp)
  {
    // The byte at offset 4 marks whether the pointer is owned. Clearing it after the free means a
    // repeat call does nothing, although the pointer value itself is kept.
    if (*(byte*) ((nint) bhp + 4) != 0)
    {
      FreeMemory((void*) *(int*)bhp);
      *(sbyte*) ((nint) bhp + 4) = 0;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool IsEqualString(AnsiString* bhp, AnsiString* bhq)
  {
    uint bhs = (uint) *(int*)((nint) bhq + 16);
    sbyte* bhr;
    if (16u <= (uint) *(int*)((nint) bhq + 20))
      bhr = (sbyte*) *(int*)bhq;
    else
      bhr = (sbyte*) bhq;
    return CompareRange(bhp, 0u, (uint) *(int*)((nint) bhp + 16), bhr, bhs) == 0;
  }

  /// <summary>
  /// Forwards the three positions with a default ByteSpan as the tag argument.
  /// </summary>
  internal static unsafe void InvokeFl(FlagHolder* bhp, Position bhq, Position bhr, Position bhs)
  {
    ByteSpan bht = default (ByteSpan);
    SetSpanSlotTagged(bhp, bhq, bhr, bhs, bht);
  }

  /// <summary>
  /// The storage at offset 12 of the iterator is passed through as the R5 handle that
  /// CopyNavigatorHandles receives.
  /// </summary>
  internal static unsafe ValueTarget* CopyHandleRange(Iterator* bhp, PrHandle bhq, PrHandle bhr, ValueTarget* bhs)
  {
    Allocator bhu = default (Allocator);
    return CopyNavigatorHandles(bhq, bhr, bhs, (R5Handle*) ((nint) bhp + 12), bhu);
  }

  internal static unsafe AnsiString* GetQyString(Offset* bhp)
  {
    return (AnsiString*) bhp;
  }

  internal static unsafe ValueTarget* CopyHandleRange(Iterator* bhp, ValueTarget* bhq, ValueTarget* bhr, ValueTarget* bhs)
  {
    Allocator bhu = default (Allocator);
    return CopyNavigatorHandles(bhq, bhr, bhs, (R5Handle*) ((nint) bhp + 12), 0, bhu);
  }
}
