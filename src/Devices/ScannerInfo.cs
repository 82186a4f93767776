using System;
using System.Windows.Forms;

namespace OBLEBEX.Devices
{
    /// <summary>A scanner the shop can use, as the system knows it.</summary>
    internal sealed class ScannerInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>A scanner that is missing, switched off or refused to answer.</summary>
    internal sealed class ScannerException : Exception
    {
        public ScannerException(string message, Exception inner = null) : base(message, inner) { }
    }
}
