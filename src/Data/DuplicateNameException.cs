/*
 * CategoryRepository throws this when SQL Server rejects a name as a duplicate key.
 */
using System;

namespace OBLEBEX.Data
{
    /// <summary>
    /// A category or sub category name is already taken; the message is meant for the user.
    /// </summary>
    [Serializable]
    internal sealed class DuplicateNameException : Exception
    {
        public DuplicateNameException(string message) : base(message) { }
    }
}
