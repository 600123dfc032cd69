/*
 * Keeps named unmanaged ASCII copies of strings: reusing a name frees its previous block, and
 * every remaining block is freed when the process exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PMS105CL
{
    // manage memory
    public static class PTR
    {
        private static Dictionary<string, IntPtr> dic = new Dictionary<string, IntPtr>();
        static PTR()
        {
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }
        private static void OnProcessExit(object sender, System.EventArgs e)
        {
            FreeAll();
        }
        public static unsafe char* Alloc(ref string text, string name)
        {
            Free(name);
            // One extra byte is zeroed and left after the copy as the terminator; "abc" takes four
            // bytes, "abc" then 0. Characters outside ASCII become '?'.
            int len = text.Length + 1;
            IntPtr ptr = Marshal.AllocCoTaskMem(len);
            for (int i = 0; i < len; i++)
            {
                Marshal.WriteByte(ptr, i, 0x00);
            }
            Encoding ascii = Encoding.ASCII;
            Encoding unicode = Encoding.Unicode;
            byte[] converted = unicode.GetBytes(text);
            Marshal.Copy(Encoding.Convert(unicode, ascii, converted), 0, ptr, text.Length);
            dic[name] = ptr;
            return (char*)ptr.ToPointer();
        }
        /// <summary>
        /// An unknown name does nothing.
        /// </summary>
        public static void Free(string name)
        {
            if (dic.TryGetValue(name, out IntPtr ptr))
            {
                Marshal.FreeCoTaskMem(ptr);
                dic.Remove(name);
            }
        }
        public static void FreeAll()
        {
            foreach (var name in dic.Keys)
            {
                Marshal.FreeCoTaskMem(dic[name]);
            }
            dic.Clear();
        }
    }
}
