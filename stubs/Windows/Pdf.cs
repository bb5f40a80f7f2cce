// Stand-in for the Windows Runtime PDF renderer and the types it takes (Windows.Data.Pdf,
// Windows.Storage, Windows.Storage.Streams, Windows.UI, Windows.Foundation), which can't be had
// off Windows: only the members PdfShow calls. The page count and sizes are read with PdfPig, and
// a page is drawn by Debian's pdftoppm (poppler-utils) at the size asked for, on white.
using System.Diagnostics;

namespace Windows.Foundation
{
    internal readonly record struct Size(double Width, double Height);
}

namespace Windows.UI
{
    internal readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace Windows.Storage
{
    internal sealed class StorageFile
    {
        public string Path { get; private init; } = "";

        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile { Path = path })
            : throw new FileNotFoundException("The file was not found.", path);
    }
}

namespace Windows.Storage.Streams
{
    internal sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Bytes = new();
        public void Seek(ulong position) => Bytes.Position = (long)position;
        public Stream AsStreamForRead() => Bytes;
        public void Dispose() => Bytes.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    internal sealed class PdfDocument
    {
        readonly string file;
        readonly List<Size> sizes;
        PdfDocument(string file, List<Size> sizes) { this.file = file; this.sizes = sizes; }

        public uint PageCount => (uint)sizes.Count;

        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) => Task.Run(() =>
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(file.Path);
            var sizes = Enumerable.Range(1, pdf.NumberOfPages).Select(n => pdf.GetPage(n))
                .Select(p => new Size(p.Width, p.Height)).ToList();
            return new PdfDocument(file.Path, sizes);
        });

        public PdfPage GetPage(uint index) => new(file, index, sizes[(int)index]);
    }

    internal sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
    }

    internal sealed class PdfPage : IDisposable
    {
        readonly string file;
        readonly uint index;
        public Size Size { get; }
        internal PdfPage(string file, uint index, Size size) { this.file = file; this.index = index; Size = size; }

        /// The page as a PNG into the stream; pdftoppm writes it to its standard output.
        public async Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            int page = (int)index + 1;
            var start = new ProcessStartInfo("pdftoppm",
                $"-f {page} -l {page} -png -singlefile -scale-to-x {options.DestinationWidth} -scale-to-y {options.DestinationHeight} \"{file}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var run = Process.Start(start)!;
            var error = run.StandardError.ReadToEndAsync();
            await run.StandardOutput.BaseStream.CopyToAsync(stream.Bytes);
            run.WaitForExit();
            if (run.ExitCode != 0) throw new InvalidOperationException("pdftoppm: " + (await error).Trim());
        }

        public void Dispose() { }
    }
}
