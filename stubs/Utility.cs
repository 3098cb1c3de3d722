// 替身：厂商 Utility 库的加解密。这里不解密任何内容：DecodeStr 总是抛出，调用方退回主库。
using System;

namespace Utility
{
    public static class EncryptAndUnEncrypt
    {
        public static string DecodeStr(string cipher)
        {
            throw new NotSupportedException("不提供解密");
        }
    }
}
