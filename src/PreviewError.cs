using System;

namespace VirgaPreview
{
    /// <summary>
    /// An error the window can explain: Code is the Words key that Report shows, and the optional
    /// detail is the Message that Report appends to the log.
    /// </summary>
    internal sealed class PreviewError : Exception
    {
        internal readonly string Code;
        // With no detail the Message stays empty, so Report logs nothing extra.
        internal PreviewError(string code, string detail = null) : base(detail ?? "") { Code = code; }
    }
}
