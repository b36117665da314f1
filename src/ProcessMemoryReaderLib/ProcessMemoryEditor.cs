/*
 * Opens another process through ProcessMemoryEditorApi and reads and writes its memory. OpenProcess
 * keeps one handle, and ReadProcessMemory, ReadProcessInt32 and ReadProcessInt64 read through it
 * until CloseHandle. ReadByte, ReadInt32, WriteInt32, ReadFloat32 and WriteFloat32 each open the
 * process, move one value and close it again. Addresses are 32-bit ints.
 */
using System;
using System.Diagnostics;

namespace ProcessMemoryReaderLib
{
    public class ProcessMemoryEditor
    {
        protected Process m_Process;
        IntPtr m_hProcess = IntPtr.Zero;

        public Process Process
        {
            get
            {
                return m_Process;
            }
            set
            {
                m_Process = value;
            }
        }

        public void OpenProcess()
        {
            m_hProcess = ProcessMemoryEditorApi.OpenProcess(ProcessMemoryEditorApi.PROCESS_READ_WRITE_QUERY, 0, (uint)m_Process.Id);
        }

        public void CloseHandle()
        {
            ProcessMemoryEditorApi.CloseHandle(m_hProcess);
            m_hProcess = IntPtr.Zero;
        }

        #region Reads through the kept handle
        public void ReadProcessMemory(int address, byte[] buffer, uint size)
        {
            int bytesRead;
            ProcessMemoryEditorApi.ReadProcessMemory(m_hProcess, address, buffer, size, out bytesRead);
        }

        public int ReadProcessInt32(int address)
        {
            int value, bytesRead;
            ProcessMemoryEditorApi.ReadProcessMemory(m_hProcess, address, out value, 4, out bytesRead);
            return value;
        }

        public long ReadProcessInt64(int address)
        {
            long value;
            int bytesRead;
            ProcessMemoryEditorApi.ReadProcessMemory(m_hProcess, address, out value, 8, out bytesRead);
            return value;
        }
        #endregion

        #region Single values, each opening and closing the process
        public byte ReadByte(int address)
        {
            byte value;
            int bytesRead;
            OpenProcess();
            ProcessMemoryEditorApi.ReadProcessMemory(m_hProcess, address, out value, 1, out bytesRead);
            CloseHandle();
            return value;
        }

        public int ReadInt32(int address)
        {
            OpenProcess();
            int value = ReadProcessInt32(address);
            CloseHandle();
            return value;
        }

        public void WriteInt32(int address, int value)
        {
            int bytesWritten;
            OpenProcess();
            ProcessMemoryEditorApi.WriteProcessMemory(m_hProcess, address, ref value, 4, out bytesWritten);
            CloseHandle();
        }

        public float ReadFloat32(int address)
        {
            float value;
            int bytesRead;
            OpenProcess();
            ProcessMemoryEditorApi.ReadProcessMemory(m_hProcess, address, out value, 4, out bytesRead);
            CloseHandle();
            return value;
        }

        public void WriteFloat32(int address, float value)
        {
            int bytesWritten;
            OpenProcess();
            ProcessMemoryEditorApi.WriteProcessMemory(m_hProcess, address, ref value, 4, out bytesWritten);
            CloseHandle();
        }
        #endregion
    }
}
