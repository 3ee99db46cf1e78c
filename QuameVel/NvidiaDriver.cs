/*
 * Wraps the NVIDIA driver settings API behind IDriver. It loads the NVAPI library, resolves each
 * entry point by id through nvapi_QueryInterface, and holds one settings session per instance.
 * Reads marshal fixed-size native structures through zero-filled Buffer objects at fixed byte
 * offsets, and setting values become hex strings so snapshots compare as plain data. Create,
 * AddApp, RemoveApp, Set and Import change only the session; nothing reaches the driver's stored
 * settings until Save. Dispose releases the session and the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuameVel
{
    /// <summary>
    /// Maps each NVAPI function name used below to the id that nvapi_QueryInterface takes.
    /// Function&lt;T&gt; looks names up here, so an unlisted name throws KeyNotFoundException.
    /// </summary>
    internal static class NvApiIds
    {
        public static readonly Dictionary<string, uint> All = new Dictionary<string, uint>
        {{"NvAPI_DRS_CreateApplication",0x4347A9DEu},{"NvAPI_DRS_CreateProfile",0xCC176068u},
        {"NvAPI_DRS_CreateSession",0x0694D52Eu},{"NvAPI_DRS_DeleteApplicationEx",0xC5EA85A1u},
        {"NvAPI_DRS_DestroySession",0xDAD9CFF8u},{"NvAPI_DRS_EnumApplications",0x7FA2173Au},
        {"NvAPI_DRS_EnumAvailableSettingIds",0xF020614Au},{"NvAPI_DRS_EnumProfiles",0xBC371EE0u},
        {"NvAPI_DRS_EnumSettings",0xAE3039DAu},{"NvAPI_DRS_FindApplicationByName",0xEEE566B2u},
        {"NvAPI_DRS_FindProfileByName",0x7E4A9A0Bu},{"NvAPI_DRS_GetBaseProfile",0xDA8466A0u},
        {"NvAPI_DRS_GetCurrentGlobalProfile",0x617BFF9Fu},{"NvAPI_DRS_GetProfileInfo",0x61CD6FD6u},
        {"NvAPI_DRS_GetSetting",0x73BF8338u},{"NvAPI_DRS_LoadSettings",0x375DBD6Bu},
        {"NvAPI_DRS_LoadSettingsFromFile",0xD3EDE889u},{"NvAPI_DRS_SaveSettings",0xFCBC7E14u},
        {"NvAPI_DRS_SaveSettingsToFile",0x2BE25DF8u},{"NvAPI_DRS_SetSetting",0x577DD202u},
        {"NvAPI_Initialize",0x0150E828u}};
    }

    public interface IDriver : IDisposable
    {
        bool SupportsPresent();
        System.Collections.Generic.SortedDictionary<string, Profile> Snapshot();
        Binding Find(string path);
        System.Collections.Generic.SortedDictionary<uint, Setting> Effective(string profile);
        void Create(string name);
        void AddApp(string profile, ApplicationBinding app);
        void RemoveApp(string profile, ApplicationBinding app);
        void Set(string profile, Setting setting);
        void Export(string path);
        void Import(string path);
        void Save();
    }

    public sealed class NvidiaDriver : IDriver
    {
        /// <summary>
        /// Byte sizes of the setting, application and profile structures. The offsets used below
        /// add up to them: for example, a setting's current value starts at 8220 and spans 4100
        /// bytes, ending at 12320.
        /// </summary>
        private const int SettingSize = 12320;
        private const int AppSize = 20492;
        private const int ProfileSize = 4116;
        private IntPtr dll;
        private IntPtr session;
        private Query query;
        private readonly bool allowSave;
        private sealed class Buffer : IDisposable
        {
            public readonly IntPtr P; public readonly int Size;
            /// <summary>
            /// Memory is zero-filled, so written strings end at a null and unused fields read as
            /// zero. A nonzero version stores size | version &lt;&lt; 16 in the first four bytes;
            /// for example, ProfileSize 4116 with version 1 gives 0x00011014.
            /// </summary>
            public Buffer(int size, int version = 0) { Size = size; P = Marshal.AllocHGlobal(size); Marshal.Copy(new byte[size], 0, P, size); if (version != 0) U32(0, (uint)(size | (version << 16))); }
            public uint U32(int n) { return (uint)Marshal.ReadInt32(P, n); }
            public void U32(int n, uint v) { Marshal.WriteInt32(P, n, (int)v); }
            /// <summary>
            /// Reads at most 2048 UTF-16 characters and cuts at the first null. The writer rejects
            /// strings of 2048 or more characters, so the zero fill always leaves a terminator.
            /// </summary>
            public string Text(int n) { return Marshal.PtrToStringUni(IntPtr.Add(P, n), 2048).Split('\0')[0]; }
            public void Text(int n, string s) { s = s ?? ""; Data.Need(s.Length < 2048 && s.IndexOf('\0') < 0, "Слишком длинное имя NVIDIA."); byte[] b = System.Text.Encoding.Unicode.GetBytes(s); Marshal.Copy(b, 0, IntPtr.Add(P, n), b.Length); }
            public byte[] Bytes(int n, int size) { byte[] b = new byte[size]; Marshal.Copy(IntPtr.Add(P, n), b, 0, size); return b; }
            public void Dispose() { Marshal.FreeHGlobal(P); }
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
        [DllImport("kernel32.dll")] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Query(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgs();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateSession(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionCall(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ProfileIndex(IntPtr session, uint index, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int BaseProfile(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int FindProfile(IntPtr session, string name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Enumerate(IntPtr session, IntPtr profile, uint start, ref uint count, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Info(IntPtr session, IntPtr profile, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int FindApp(IntPtr session, string name, out IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetIds(IntPtr ids, ref uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSetting(IntPtr session, IntPtr profile, uint id, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateProfile(IntPtr session, IntPtr data, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int FileCall(IntPtr session, string path);

        /// <summary>
        /// Resolves the function through nvapi_QueryInterface on every call. A zero pointer means
        /// this driver lacks the function, and the failure message names it.
        /// </summary>
        private T Function<T>(string name) where T : class
        {
            IntPtr p = query(NvApiIds.All[name]);
            Data.Need(p != IntPtr.Zero, "Драйвер NVIDIA не поддерживает " + name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        private static void Check(int rc, string operation) { if (rc != 0) throw new DriverFailure(operation, rc); }
        /// <summary>
        /// Loads nvapi64.dll in a 64-bit process and nvapi.dll otherwise, from the system
        /// directory. It then initializes, creates a session and loads the stored settings into it,
        /// in that order. Any failure disposes what was acquired and rethrows.
        /// </summary>
        public NvidiaDriver(bool allowSave = false)
        {
            this.allowSave = allowSave;
            string path = System.IO.Path.Combine(Environment.SystemDirectory, IntPtr.Size == 8 ? "nvapi64.dll" : "nvapi.dll");
            dll = LoadLibraryEx(path, IntPtr.Zero, 0x0800);
            if (dll == IntPtr.Zero) throw new InvalidOperationException("Драйвер NVIDIA не найден. Для AMD и Intel эта настройка не применяется.");
            try
            {
                IntPtr p = GetProcAddress(dll, "nvapi_QueryInterface"); Data.Need(p != IntPtr.Zero, "Нет интерфейса NVIDIA.");
                query = (Query)Marshal.GetDelegateForFunctionPointer(p, typeof(Query));
                Check(Function<NoArgs>("NvAPI_Initialize")(), "Initialize"); Check(Function<CreateSession>("NvAPI_DRS_CreateSession")(out session), "CreateSession"); Check(Function<SessionCall>("NvAPI_DRS_LoadSettings")(session), "LoadSettings");
            }
            catch { Dispose(); throw; }
        }
        private IntPtr Handle(string name)
        {
            IntPtr p;
            if (name == "@global" || name == "@base") Check(Function<BaseProfile>(name == "@global" ? "NvAPI_DRS_GetCurrentGlobalProfile" : "NvAPI_DRS_GetBaseProfile")(session, out p), "GlobalProfile");
            else Check(Function<FindProfile>("NvAPI_DRS_FindProfileByName")(session, name, out p), "FindProfile");
            return p;
        }
        /// <summary>
        /// Each 2048-character string takes 4096 bytes, so the fields sit at 8, 4104, 8200 and
        /// 12296, flags at 16392, and the command line at 16396, ending at AppSize 20492.
        /// </summary>
        private static ApplicationBinding ReadApp(Buffer b) { return new ApplicationBinding { IsPredefined = b.U32(4), Name = b.Text(8), Friendly = b.Text(4104), Launcher = b.Text(8200), FileInFolder = b.Text(12296), Flags = b.U32(16392), CommandLine = b.Text(16396) }; }
        private static Buffer AppBuffer(ApplicationBinding a) { Buffer b = new Buffer(AppSize, 4); try { b.U32(4, a.IsPredefined); b.Text(8, a.Name); b.Text(4104, a.Friendly); b.Text(8200, a.Launcher); b.Text(12296, a.FileInFolder); b.U32(16392, a.Flags); b.Text(16396, a.CommandLine); return b; } catch { b.Dispose(); throw; } }
        /// <summary>
        /// Returns uppercase hex of the meaningful bytes. Type 0 uses 4 bytes, type 4 uses 8, type
        /// 1 uses a 4-byte length plus that many bytes, and types 2 and 3 stop at the first UTF-16
        /// null. For example, type 1 with length 3 reads 7 bytes and gives 14 hex digits.
        /// </summary>
        private static string Value(Buffer b, int offset, uint type)
        {
            int max = type == 0 ? 4 : type == 4 ? 8 : 4100;
            int size = max;
            if (type == 1) { uint n = b.U32(offset); Data.Need(n <= 4096, "Некорректная длина настройки NVIDIA."); size = 4 + (int)n; }
            byte[] v = b.Bytes(offset, size);
            // The scan moves two bytes at a time, so only a null at a character boundary ends the
            // string.
            if (type == 2 || type == 3) { size = 0; while (size + 1 < v.Length && (v[size] != 0 || v[size + 1] != 0)) size += 2; v = v.Take(size).ToArray(); }
            Data.Need(type <= 4, "Неизвестный тип настройки NVIDIA.");
            return BitConverter.ToString(v).Replace("-", "");
        }
        /// <summary>
        /// The predefined value at 4120 is read only when the flag at 4116 is nonzero and is empty
        /// otherwise. The current value at 8220 is the same offset Set writes.
        /// </summary>
        private static Setting ReadSetting(Buffer b) { uint t = b.U32(4104); return new Setting { Id=b.U32(4100), Type=t, Location=b.U32(4108), CurrentPredefined=b.U32(4112), PredefinedValid=b.U32(4116), Current=Value(b,8220,t), Predefined=b.U32(4116)!=0?Value(b,4120,t):"" }; }
        /// <summary>
        /// Applications are fetched one index at a time, and each call must return exactly one, so
        /// a list that shrinks mid-read fails. Settings are enumerated until status -7 or a zero
        /// count.
        /// </summary>
        private Profile ReadProfile(IntPtr handle)
        {
            using (Buffer b = new Buffer(ProfileSize, 1)) {
                Check(Function<Info>("NvAPI_DRS_GetProfileInfo")(session, handle, b.P), "GetProfileInfo");
                Profile p = new Profile { Name = b.Text(4), Gpu=b.U32(4100), IsPredefined=b.U32(4104) };
                uint n = b.U32(4108); Data.Need(n <= 100000, "Некорректное число приложений.");
                for (uint i = 0; i < n; i++) using (Buffer a = new Buffer(AppSize, 4)) { uint c = 1; Check(Function<Enumerate>("NvAPI_DRS_EnumApplications")(session, handle, i, ref c, a.P), "EnumApplications"); Data.Need(c == 1, "Изменился список приложений."); p.Apps.Add(ReadApp(a)); }
                for (uint i = 0; ; i++) using (Buffer s = new Buffer(SettingSize, 1)) { uint c = 1; int rc = Function<Enumerate>("NvAPI_DRS_EnumSettings")(session, handle, i, ref c, s.P); if (rc == -7 || (rc == 0 && c == 0)) break; Check(rc, "EnumSettings"); Data.Need(c == 1 && i < 100000, "Некорректный список настроек."); p.Settings.Add(ReadSetting(s)); }
                // Sorting apps by name and then by JSON, and settings by id, makes two reads of
                // identical profiles produce identical lists whatever order the driver returns
                // them in.
                p.Apps = p.Apps.OrderBy(a => a.Name, StringComparer.Ordinal).ThenBy(a => Data.Json(a), StringComparer.Ordinal).ToList();
                p.Settings = p.Settings.OrderBy(s => s.Id).ToList(); return p;
            }
        }
        public SortedDictionary<string, Profile> Snapshot()
        {
            SortedDictionary<string, Profile> result = new SortedDictionary<string, Profile>(StringComparer.Ordinal);
            for (uint i = 0; ; i++) { IntPtr p; int rc = Function<ProfileIndex>("NvAPI_DRS_EnumProfiles")(session, i, out p); if (rc == -7) break; Check(rc, "EnumProfiles"); Data.Need(i < 100000, "Слишком много профилей."); Profile pr = ReadProfile(p); result.Add(pr.Name, pr); }
            foreach (string name in new[] { "NvAPI_DRS_GetBaseProfile", "NvAPI_DRS_GetCurrentGlobalProfile" }) { IntPtr p; Check(Function<BaseProfile>(name)(session, out p), name); result.Add(name == "NvAPI_DRS_GetBaseProfile" ? "@base" : "@global", ReadProfile(p)); }
            return result;
        }
        /// <summary>
        /// Returns null when the driver answers -166; otherwise it returns the owning profile's
        /// name and the matched application record.
        /// </summary>
        public Binding Find(string path)
        {
            using (Buffer b = new Buffer(AppSize, 4)) { IntPtr p; int rc = Function<FindApp>("NvAPI_DRS_FindApplicationByName")(session, path, out p, b.P); if (rc == -166) return null; Check(rc, "FindApplication"); return new Binding { Profile = ReadProfile(p).Name, App = ReadApp(b) }; }
        }
        /// <summary>
        /// The id set joins the profile's own settings, every id the driver lists as available (up
        /// to 4096), and Plan.PresentId. Ids for which GetSetting returns -160 are skipped, and the
        /// rest are keyed by the requested id.
        /// </summary>
        public SortedDictionary<uint, Setting> Effective(string profile)
        {
            IntPtr handle = Handle(profile); Profile current = ReadProfile(handle); HashSet<uint> ids = new HashSet<uint>(current.Settings.Select(s => s.Id));
            using (Buffer b = new Buffer(4096 * 4)) { uint c = 4096; Check(Function<GetIds>("NvAPI_DRS_EnumAvailableSettingIds")(b.P, ref c), "EnumAvailableSettingIds"); Data.Need(c <= 4096, "Переполнение списка настроек."); for (int i=0; i<(int)c; i++) ids.Add(b.U32(i*4)); }
            ids.Add(Plan.PresentId);
            SortedDictionary<uint, Setting> result = new SortedDictionary<uint, Setting>();
            foreach (uint id in ids) using (Buffer b = new Buffer(SettingSize, 1)) { int rc = Function<GetSetting>("NvAPI_DRS_GetSetting")(session, handle, id, b.P); if (rc == -160) continue; Check(rc, "GetSetting"); Setting s = ReadSetting(b); s.Id = id; result.Add(id, s); }
            return result;
        }
        /// <summary>
        /// Reports whether the driver's available-id list contains the id that Effective always
        /// adds.
        /// </summary>
        public bool SupportsPresent() { using (Buffer b = new Buffer(4096 * 4)) { uint n = 4096; Check(Function<GetIds>("NvAPI_DRS_EnumAvailableSettingIds")(b.P, ref n), "EnumAvailableSettingIds"); Data.Need(n <= 4096, "Переполнение списка настроек."); for (int i = 0; i < (int)n; i++) if (b.U32(i * 4) == Plan.PresentId) return true; return false; } }
        /// <summary>
        /// Only the name field is filled. The new handle is discarded, and later calls find the
        /// profile again through Handle.
        /// </summary>
        public void Create(string name)
        {
            using (Buffer b = new Buffer(ProfileSize, 1)) { b.Text(4, name); IntPtr p; Check(Function<CreateProfile>("NvAPI_DRS_CreateProfile")(session, b.P, out p), "CreateProfile"); }
        }
        public void AddApp(string profile, ApplicationBinding app) { using (Buffer b = AppBuffer(app)) Check(Function<Info>("NvAPI_DRS_CreateApplication")(session, Handle(profile), b.P), "CreateApplication"); }
        public void RemoveApp(string profile, ApplicationBinding app) { using (Buffer b = AppBuffer(app)) Check(Function<Info>("NvAPI_DRS_DeleteApplicationEx")(session, Handle(profile), b.P), "DeleteApplicationEx"); }
        /// <summary>
        /// Decodes the hex into bytes at 8220, where ReadSetting reads Current, so output from
        /// Value round-trips. At most 8200 digits (4100 bytes) are accepted, and the zero fill
        /// terminates shorter strings.
        /// </summary>
        public void Set(string profile, Setting value) { using (Buffer b = new Buffer(SettingSize, 1)) { b.U32(4100,value.Id); b.U32(4104,value.Type); string hex = value.Current ?? ""; Data.Need(hex.Length <= 8200 && hex.Length % 2 == 0, "Некорректное значение настройки."); byte[] d = Enumerable.Range(0,hex.Length/2).Select(i=>Convert.ToByte(hex.Substring(i*2,2),16)).ToArray(); Marshal.Copy(d, 0, IntPtr.Add(b.P, 8220), d.Length); Check(Function<Info>("NvAPI_DRS_SetSetting")(session, Handle(profile), b.P), "SetSetting"); } }
        public void Export(string path) { Check(Function<FileCall>("NvAPI_DRS_SaveSettingsToFile")(session, path), "ExportSettings"); }
        /// <summary>
        /// Loads the file into a new session, and only after that succeeds destroys the old one and
        /// switches to it. If loading fails, the finally block destroys the new session and the old
        /// one stays in use.
        /// </summary>
        public void Import(string path)
        {
            IntPtr imported;
            Check(Function<CreateSession>("NvAPI_DRS_CreateSession")(out imported), "CreateImportSession");
            try { Check(Function<FileCall>("NvAPI_DRS_LoadSettingsFromFile")(imported, path), "ImportSettings"); Check(Function<SessionCall>("NvAPI_DRS_DestroySession")(session), "ClosePreviousSession"); session = imported; imported = IntPtr.Zero; }
            finally { if (imported != IntPtr.Zero) Function<SessionCall>("NvAPI_DRS_DestroySession")(imported); }
        }
        /// <summary>
        /// Writes the current session, including imports and staged edits, and only on an instance
        /// built with allowSave.
        /// </summary>
        public void Save() { Data.Need(allowSave, "Этот экземпляр NVIDIA открыт только для проверки."); Check(Function<SessionCall>("NvAPI_DRS_SaveSettings")(session), "SaveSettings"); }
        /// <summary>
        /// Zeroing both handles lets a repeat call, or the constructor's failure path, skip what is
        /// already released.
        /// </summary>
        public void Dispose() { if (session != IntPtr.Zero) { Function<SessionCall>("NvAPI_DRS_DestroySession")(session); session = IntPtr.Zero; } if (dll != IntPtr.Zero) { FreeLibrary(dll); dll = IntPtr.Zero; } }
    }
}
