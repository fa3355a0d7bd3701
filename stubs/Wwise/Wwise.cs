// Stand-in for the Wwise sound engine's Unity integration: nothing is heard. Posted events are
// recorded; a bank loads when its file is found under a base path that was added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_PathNotFound = 44, AK_FileNotFound = 66 }

public static class AkSoundEngine
{
    public static readonly List<(string name, GameObject gameObject)> posted = new();
    internal static readonly List<string> basePaths = new();
    static uint lastPlayingId;

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        posted.Add((eventName, gameObject));
        return ++lastPlayingId;
    }

    public static AKRESULT SetRTPCValueByPlayingID(string name, float value, uint playingId) => AKRESULT.AK_Success;

    public static AKRESULT AddBasePath(string path)
    {
        if (!Directory.Exists(path)) return AKRESULT.AK_PathNotFound;
        basePaths.Add(path);
        return AKRESULT.AK_Success;
    }
}

public static class AkCallbackManager
{
    public delegate void BankCallback(uint bankId, IntPtr inMemoryBankPtr, AKRESULT result, object cookie);
}

public static class AkBankManager
{
    public static void LoadBankAsync(string name, AkCallbackManager.BankCallback callback)
    {
        bool found = AkSoundEngine.basePaths.Any(p => File.Exists(Path.Combine(p, name)));
        callback?.Invoke(0, IntPtr.Zero, found ? AKRESULT.AK_Success : AKRESULT.AK_FileNotFound, null);
    }
}
