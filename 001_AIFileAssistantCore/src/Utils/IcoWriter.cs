/*
 * Builds an ICO byte stream in memory from ready-made PNG images, and checks the header of
 * existing ICO bytes. Build writes the 6-byte directory, then one 16-byte entry per image giving
 * its size and payload offset, then the PNG payloads back to back. All multi-byte fields are
 * written little-endian by the two Write helpers.
 */
namespace AIFileAssistant.Core.Utils;

/// <summary>
/// 纯托管 ICO 构造器 —— 把已编码好的 PNG 负载封装成 ICO 容器（Vista+ 的 PNG 透明图标格式）。
/// <para>
/// 结构：<c>ICONDIR</c> 目录 + 每图像一条 <c>ICONDIRENTRY</c>
/// 目录项 + 原始图像负载。目录中的宽高以无符号字节编码，256（及以上）需写 <c>0</c>。
/// </para>
/// </summary>
public static class IcoWriter
{
    /// <summary>
    /// These sizes are used both to place the first image and to check that the header fits.
    /// </summary>
    private const int IconDirSize = 6;
    private const int IconDirEntrySize = 16;

    /// <summary>
    /// 将若干 (尺寸, PNG 字节) 打包为 ICO 比特流。入口必须非空，尺寸 256 及以上编码为 0。
    /// </summary>
    public static byte[] Build(IReadOnlyList<(int Size, byte[] PngData)> entries)
    {
        if (entries == null || entries.Count == 0)
            throw new ArgumentException("至少需要一个图标尺寸", nameof(entries));
        if (entries.Count > 255)
            throw new ArgumentException("ICO 最多容纳 255 个图像", nameof(entries));

        using var stream = new MemoryStream();

        // ICONDIR: idReserved(2)=0 | idType(2)=1(icon) | idCount(2)
        WriteUInt16(stream, 0);
        WriteUInt16(stream, 1);
        WriteUInt16(stream, (ushort)entries.Count);

        // The first image starts after the directory and all its entries. For example, two entries
        // put it at 6 + 2*16 = 38, and a 1000-byte first PNG puts the second at 1038.
        int imageOffset = IconDirSize + entries.Count * IconDirEntrySize;

        foreach (var (size, png) in entries)
        {
            if (png == null || png.Length == 0)
                throw new ArgumentException("图标负载不能为空", nameof(entries));

            stream.WriteByte((byte)(size >= 256 ? 0 : size)); // bWidth
            stream.WriteByte((byte)(size >= 256 ? 0 : size)); // bHeight
            stream.WriteByte(0);                                // bColorCount
            stream.WriteByte(0);                                // bReserved
            WriteUInt16(stream, 1);                             // wPlanes
            WriteUInt16(stream, 32);                            // wBitCount
            WriteUInt32(stream, (uint)png.Length);              // dwBytesInRes
            WriteUInt32(stream, (uint)imageOffset);             // dwImageOffset
            imageOffset += png.Length;
        }

        // Payloads are written in the same order as the entries, which keeps each computed offset
        // pointing at its own PNG.
        foreach (var (_, png) in entries)
            stream.Write(png, 0, png.Length);

        return stream.ToArray();
    }

    /// <summary>
    /// 验证给定字节是否为合法的 ICO 目录头。
    /// </summary>
    public static bool IsValidIco(byte[] data, out int imageCount)
    {
        imageCount = 0;
        if (data == null || data.Length < IconDirSize) return false;
        if (data[0] != 0 || data[1] != 0) return false;
        if (data[2] != 1 || data[3] != 0) return false;
        // The count is read little-endian, so bytes 03 00 give 3, which needs at least 6 + 3*16 =
        // 54 bytes. Payloads past the directory are not inspected.
        imageCount = data[4] | (data[5] << 8);
        if (imageCount <= 0) return false;
        int expectedHeader = IconDirSize + imageCount * IconDirEntrySize;
        return data.Length >= expectedHeader;
    }

    private static void WriteUInt16(Stream stream, ushort value)
    {
        stream.WriteByte((byte)(value & 0xFF));
        stream.WriteByte((byte)((value >> 8) & 0xFF));
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        stream.WriteByte((byte)(value & 0xFF));
        stream.WriteByte((byte)((value >> 8) & 0xFF));
        stream.WriteByte((byte)((value >> 16) & 0xFF));
        stream.WriteByte((byte)((value >> 24) & 0xFF));
    }
}
