/*
 * Byte-packed mirrors of the 32- and 64-bit x86 and ARM thread register sets named above each
 * struct. Pack = 1 rules out inserted padding, so each struct's size is just the sum of its
 * fields.
 */
using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs
{
    /// x86_thread_state32_t, 64 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ThreadStateX86
    {
        public uint eax, ebx, ecx, edx, edi, esi, ebp, esp;
        public uint ss, eflags, eip, cs, ds, es, fs, gs;
    }

    /// x86_thread_state64_t, 168 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ThreadStateX86_64
    {
        public ulong rax, rbx, rcx, rdx, rdi, rsi, rbp, rsp;
        public ulong r8, r9, r10, r11, r12, r13, r14, r15;
        public ulong rip, rflags, cs, fs, gs;
    }

    /// arm_thread_state32_t, 68 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ThreadStateArm
    {
        /// <summary>
        /// Registers r0 to r12 as an inline array; a fixed buffer needs the unsafe struct.
        /// </summary>
        public fixed uint r[13];
        public uint sp;
        public uint lr;
        public uint pc;
        public uint cpsr;
    }

    /// arm_thread_state64_t, 272 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ThreadStateArm64
    {
        public fixed ulong x[29];
        public ulong fp;
        public ulong lr;
        public ulong sp;
        public ulong pc;
        public uint cpsr;
        /// <summary>
        /// pad rounds the size up to 272, a multiple of 8.
        /// </summary>
        public uint pad;
    }
}
