using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace CKTen_CSharpHelper
{
    // Maps characters to the keys that type them on the current keyboard layout
    public static class KeyProcessHelper
    {
        public struct InternalKey
        {
            public Key k;
            public bool bShift;
            public bool bCtrl;
            public bool bAlt;
        }

        [DllImport("user32.dll")]
        private static extern short VkKeyScanEx(char ch, IntPtr dwhkl);

        [DllImport("user32.dll")]
        private static extern IntPtr GetKeyboardLayout(uint idThread);

        // The key and modifiers that produce ch on the current layout
        public static InternalKey ResolveKey(char ch)
        {
            short nScan = VkKeyScanEx(ch, GetKeyboardLayout(0));
            InternalKey ik = new InternalKey();
            ik.k = KeyInterop.KeyFromVirtualKey(nScan & 0xff);
            ik.bShift = (nScan & 0x100) != 0;
            ik.bCtrl = (nScan & 0x200) != 0;
            ik.bAlt = (nScan & 0x400) != 0;
            return ik;
        }
    }
}
