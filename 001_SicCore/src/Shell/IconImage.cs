namespace Sic.Core.Shell;

/// <summary>A square image: <see cref="Size"/> × <see cref="Size"/> pixels, four bytes
/// each, in <see cref="Bgra"/>.</summary>
public sealed record IconImage(int Size, byte[] Bgra);
