using System;
using System.Text;

namespace RenleVan.Tools
{
    public static class GB
    {
        /// Base64 bajtów UTF-8 tekstu
        public static string EncodeToB64(string p_Text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(p_Text));
        }

        /// Tekst UTF-8 zapisany w Base64
        public static string DecodeFromB64(string p_Text_B64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(p_Text_B64));
        }

        /// Komunikat wyjątku i jego wyjątków wewnętrznych, jeden w linii
        public static string GetException(Exception ex)
        {
            StringBuilder sb = new StringBuilder(ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(Environment.NewLine).Append(inner.Message);
            return sb.ToString();
        }
    }
}
