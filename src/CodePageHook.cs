using System;
using System.Runtime.InteropServices;

namespace DORDEBEX.Launcher
{
    /// <summary>
    /// 文字轉碼：對執行中的 32 位元客戶端修補 kernel32 的五個進入點，讓它把系統的 ANSI／OEM
    /// 代碼頁當成 950（Big5）。客戶端資源維持 Big5，簡體系統也能正確顯示。
    /// 啟動器與客戶端皆為 32 位元（TranscodeAvailable），故本程序 kernel32 的位址即客戶端的位址。
    /// </summary>
    public static class CodePageHook
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr read);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr written);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualProtectEx(IntPtr process, IntPtr address, UIntPtr size, uint newProtect, out uint oldProtect);
        [DllImport("kernel32.dll")]
        static extern bool FlushInstructionCache(IntPtr process, IntPtr address, UIntPtr size);

        const uint MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000;
        const uint PAGE_EXECUTE_READWRITE = 0x40;
        const int Big5 = 950;

        /// <summary>
        /// GetACP and GetOEMCP return 950; the other three take 950 in place of CP_ACP (0),
        /// CP_OEMCP (1) and CP_THREAD_ACP (3), their first argument, and go on to the original
        /// code. Returns how many of the five entries were patched.
        /// </summary>
        public static int Apply(IntPtr process, Action<string> log)
        {
            if (log == null) log = delegate(string s) { };
            IntPtr k32 = GetModuleHandle("kernel32.dll");
            if (k32 == IntPtr.Zero) { log("[轉碼] 找不到 kernel32.dll"); return 0; }
            int n = 0;
            if (Patch(process, k32, "GetACP", false, log)) n++;
            if (Patch(process, k32, "GetOEMCP", false, log)) n++;
            if (Patch(process, k32, "GetCPInfo", true, log)) n++;
            if (Patch(process, k32, "MultiByteToWideChar", true, log)) n++;
            if (Patch(process, k32, "WideCharToMultiByte", true, log)) n++;
            return n;
        }

        static bool Patch(IntPtr process, IntPtr k32, string name, bool codePageArg, Action<string> log)
        {
            try
            {
                IntPtr entry = GetProcAddress(k32, name);
                if (entry == IntPtr.Zero) { log("[轉碼] 找不到進入點 " + name); return false; }
                // kernel32 often holds only `jmp [addr]` (FF 25 addr32), forwarding to kernelbase.
                byte[] head = Read(process, entry, 7);
                for (int hop = 0; hop < 4 && head[0] == 0xFF && head[1] == 0x25; hop++)
                {
                    IntPtr slot = new IntPtr(BitConverter.ToInt32(head, 2));
                    entry = new IntPtr(BitConverter.ToInt32(Read(process, slot, 4), 0));
                    head = Read(process, entry, 7);
                }
                // Hot-patch form: `mov edi, edi` (8B FF) with five nop/int3 padding bytes before it.
                IntPtr pad = new IntPtr(entry.ToInt64() - 5);
                byte[] before = Read(process, pad, 5);
                if (head[0] != 0x8B || head[1] != 0xFF) { log("[轉碼] " + name + " 開頭不是 mov edi, edi，略過"); return false; }
                foreach (byte b in before)
                {
                    if (b != 0x90 && b != 0xCC) { log("[轉碼] " + name + " 前方沒有可用的填充位元組，略過"); return false; }
                }

                IntPtr stub = VirtualAllocEx(process, IntPtr.Zero, new UIntPtr(64), MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE);
                if (stub == IntPtr.Zero) { log("[轉碼] " + name + " 配置記憶體失敗（" + Marshal.GetLastWin32Error() + "）"); return false; }
                byte[] code = codePageArg ? CodePageStub(stub.ToInt64(), entry.ToInt64() + 2) : ReturnStub();
                Write(process, stub, code);
                FlushInstructionCache(process, stub, new UIntPtr((uint)code.Length));

                // jmp rel32 to the stub in the padding, then `jmp short -7` (EB F9) over mov edi, edi.
                byte[] far = new byte[5];
                far[0] = 0xE9;
                BitConverter.GetBytes((int)(stub.ToInt64() - entry.ToInt64())).CopyTo(far, 1);
                uint old;
                if (!VirtualProtectEx(process, pad, new UIntPtr(7), PAGE_EXECUTE_READWRITE, out old))
                {
                    log("[轉碼] " + name + " 無法變更記憶體保護（" + Marshal.GetLastWin32Error() + "）");
                    return false;
                }
                Write(process, pad, far);
                Write(process, entry, new byte[] { 0xEB, 0xF9 });
                uint ignored;
                VirtualProtectEx(process, pad, new UIntPtr(7), old, out ignored);
                FlushInstructionCache(process, pad, new UIntPtr(7));
                return true;
            }
            catch (Exception ex)
            {
                log("[轉碼] " + name + " 修補失敗：" + ex.Message);
                return false;
            }
        }

        /// <summary>mov eax, 950; ret</summary>
        static byte[] ReturnStub()
        {
            return new byte[] { 0xB8, (byte)(Big5 & 0xFF), (byte)(Big5 >> 8), 0x00, 0x00, 0xC3 };
        }

        /// <summary>
        /// At entry [esp+4] is the code page (stdcall, first argument); eax is free to use.
        /// </summary>
        static byte[] CodePageStub(long stubAddr, long resumeAddr)
        {
            byte[] code = {
                0x8B, 0x44, 0x24, 0x04,             //  0: mov eax, [esp+4]
                0x85, 0xC0,                         //  4: test eax, eax        ; CP_ACP
                0x74, 0x0A,                         //  6: je 18
                0x83, 0xF8, 0x01,                   //  8: cmp eax, 1           ; CP_OEMCP
                0x74, 0x05,                         // 11: je 18
                0x83, 0xF8, 0x03,                   // 13: cmp eax, 3           ; CP_THREAD_ACP
                0x75, 0x08,                         // 16: jne 26
                0xC7, 0x44, 0x24, 0x04,             // 18: mov dword [esp+4], 950
                (byte)(Big5 & 0xFF), (byte)(Big5 >> 8), 0x00, 0x00,
                0xE9, 0, 0, 0, 0                    // 26: jmp resume (past mov edi, edi)
            };
            BitConverter.GetBytes((int)(resumeAddr - (stubAddr + code.Length))).CopyTo(code, 27);
            return code;
        }

        static byte[] Read(IntPtr process, IntPtr address, int size)
        {
            byte[] buf = new byte[size];
            IntPtr read;
            if (!ReadProcessMemory(process, address, buf, size, out read) || read.ToInt64() != size)
                throw new InvalidOperationException("讀取記憶體失敗（" + Marshal.GetLastWin32Error() + "）");
            return buf;
        }

        static void Write(IntPtr process, IntPtr address, byte[] data)
        {
            IntPtr written;
            if (!WriteProcessMemory(process, address, data, data.Length, out written) || written.ToInt64() != data.Length)
                throw new InvalidOperationException("寫入記憶體失敗（" + Marshal.GetLastWin32Error() + "）");
        }
    }
}
