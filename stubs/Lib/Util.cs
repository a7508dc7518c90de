// Stand-in for the outside util library that src/ imports: the category names and the password
// derivation of accounts. Not the real library.
using System;
using System.Security.Cryptography;
using System.Text;
using Velneto.RISr2.Lib.LogWriter;

namespace Velneto.RISr2.Lib.util
{
    public static class EnumExtensions
    {
        public static string DisplayName(this LogCategoriesEnum category)
        {
            return category.ToString();
        }
    }

    public static class PasswordGenerator
    {
        /// <summary>
        /// The password of an account, derived from its name and its stored value.
        /// </summary>
        public static string GeneratePassword(string userId, string value)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(userId + "\n" + value)));
            }
        }
    }
}
