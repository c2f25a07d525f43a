// SOSTITUTO LOCALE (stand-in) di EvviRia: i fogli che il servizio documenti restituisce, fatti qui
// nel modo più semplice: un PDF di una pagina con righe di testo e una pagina PNG bianca.
using System.IO.Compression;
using System.Text;

namespace EvviRia;

public static class Fogli
{
    /// <summary>Un PDF vero di una pagina A4: il titolo e poi una riga per voce.</summary>
    public static byte[] Pdf(string titolo, IEnumerable<string> righe)
    {
        static string Testo(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var testo = new StringBuilder($"BT /F1 16 Tf 50 790 Td ({Testo(titolo)}) Tj /F1 10 Tf 0 -14 TL T*");
        foreach (var r in righe.Take(50)) testo.Append($" T* ({Testo(r.Length > 100 ? r[..100] : r)}) Tj");
        testo.Append(" ET");
        var flusso = Encoding.Latin1.GetBytes(testo.ToString());
        var oggetti = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {flusso.Length} >>\nstream\n{Encoding.Latin1.GetString(flusso)}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posizioni = new List<int>();
        for (var i = 0; i < oggetti.Length; i++)
        {
            posizioni.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{oggetti[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {oggetti.Length + 1}\n0000000000 65535 f \n");
        foreach (var p in posizioni) pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {oggetti.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Una pagina PNG bianca (in scala di grigi).</summary>
    public static byte[] PaginaBianca(int larghezza, int altezza)
    {
        using var dati = new MemoryStream();
        using (var z = new ZLibStream(dati, CompressionLevel.Optimal, true))
        {
            var riga = new byte[larghezza + 1];
            Array.Fill(riga, (byte)255);
            riga[0] = 0;
            for (var y = 0; y < altezza; y++) z.Write(riga);
        }
        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var testa = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(testa, larghezza);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(testa.AsSpan(4), altezza);
        testa[8] = 8;   // 8 bit, grigio
        Pezzo(png, "IHDR", testa);
        Pezzo(png, "IDAT", dati.ToArray());
        Pezzo(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>Larghezza e altezza di un PNG o di un JPEG; null se non è un'immagine.</summary>
    public static (int l, int a)? Misure(byte[] b)
    {
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 0x50)
            return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return null;
            var m = b[i + 1];
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            i += 2 + ((b[i + 2] << 8) | b[i + 3]);
        }
        return null;
    }

    private static void Pezzo(Stream s, string tipo, byte[] dati)
    {
        var t = Encoding.ASCII.GetBytes(tipo);
        var n = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, dati.Length);
        s.Write(n);
        s.Write(t);
        s.Write(dati);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, Crc(t.Concat(dati)));
        s.Write(n);
    }

    private static uint Crc(IEnumerable<byte> dati)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in dati)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFFu;
    }
}
