/*
 * Bit flags for configuration values. Each member after None is a distinct power of two, so
 * members combine with bitwise OR.
 */
using System;

namespace Ivr.Common.IvrConfig
{
    [Flags]
    public enum ConfigValFlags
    {
        None = 0,
        NoDefault = 0x1,
        IvrId = 0x2,
        Prompt = 0x4,
        MusicFile = 0x8,
        Language = 0x10,
        VoiceName = 0x20,
        ErrorHandling = 0x40,
        Advanced = 0x80,
        RgsWorkflow = 0x100,
        Holidays = 0x200,
        BusinessHours = 0x400,
        Dtmf = 0x800,
        Script = 0x1000,
    };
}
