using System;
using System.Collections.Generic;

namespace Docxpdf.Fonts;

internal static class TtfSubset
{
    public static byte[] Build(byte[] file, TtfData data, IEnumerable<int> gids) => throw new NotImplementedException();
}
