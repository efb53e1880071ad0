using System;
using System.Text.RegularExpressions;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// The input rules of the disk-lock pages: a drive password and an e-mail address.
    /// </summary>
    public static class DiskLockRules
    {
        /// <summary>
        /// A drive password has 4 to 16 characters and no space. Example: "abc" fails with 3
        /// characters; 16 characters pass and 17 fail.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            return password.Length > 3 && password.Length < 17 && !password.Contains(" ");
        }

        /// <summary>
        /// A new password must also match its confirmation.
        /// </summary>
        public static bool IsValidNewPassword(string password, string confirm)
        {
            return password == confirm && IsValidPassword(password);
        }

        public static bool IsValidEmail(string address)
        {

            if (string.IsNullOrWhiteSpace(address))
                return false;

            const string pattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
            try
            {
                return Regex.IsMatch(address,
                    pattern,
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(500));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }
    }
}
