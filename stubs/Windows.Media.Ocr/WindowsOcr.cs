// Stand-in for the WinRT OCR API (Windows.Media.Ocr with Windows.Globalization.Language,
// Windows.Graphics.Imaging, Windows.Storage.Streams and Windows.Foundation.Rect), which is not served:
// only the members PrivaRia calls. Images are decoded with System.Drawing and recognised by
// Debian's tesseract-ocr (`tesseract stdin stdout -l <lang> tsv`); its languages are listed as
// BCP-47 tags (eng -> en-US). Awaited operations return Task<T> in place of IAsyncOperation<T>.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        private readonly CultureInfo _culture;
        public Language(string languageTag) { _culture = new CultureInfo(languageTag); }
        public string LanguageTag => _culture.Name;
        public string DisplayName => _culture.DisplayName;
        internal string Iso639 => _culture.ThreeLetterISOLanguageName;
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable { }
    public interface IRandomAccessStream : IDisposable { }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Bytes = new MemoryStream();
        public IOutputStream GetOutputStreamAt(ulong position) => new OutputStreamAt { Target = Bytes, Position = (long)position };
        public void Dispose() => Bytes.Dispose();
    }

    internal sealed class OutputStreamAt : IOutputStream
    {
        internal Stream Target;
        internal long Position;
        public void Dispose() { }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly OutputStreamAt _output;
        private readonly MemoryStream _buffer = new MemoryStream();
        public DataWriter(IOutputStream outputStream) { _output = (OutputStreamAt)outputStream; }
        public void WriteBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

        public Task<uint> StoreAsync()
        {
            _output.Target.Position = _output.Position;
            _buffer.WriteTo(_output.Target);
            var stored = (uint)_buffer.Length;
            _output.Position += stored;
            _buffer.SetLength(0);
            return Task.FromResult(stored);
        }

        public void Dispose() => _buffer.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Pixels;
        internal SoftwareBitmap(Bitmap pixels) { Pixels = pixels; }
        public void Dispose() => Pixels.Dispose();
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap _image;
        private BitmapDecoder(Bitmap image) { _image = image; }

        /// <summary>Throws (ArgumentException) when the bytes are not an image System.Drawing reads.</summary>
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(new Bitmap(new MemoryStream(((InMemoryRandomAccessStream)stream).Bytes.ToArray()))));

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(_image));
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }
        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; internal set; }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        private readonly string _code;
        private OcrEngine(string code, Language language) { _code = code; RecognizerLanguage = language; }
        public Language RecognizerLanguage { get; }

        /// <summary>The tesseract languages that have a culture, as specific tags (eng -> en-US); osd has none.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            Installed().Select(code => CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.ThreeLetterISOLanguageName == code))
                .Where(c => c != null).Select(c => new Language(CultureInfo.CreateSpecificCulture(c.Name).Name)).ToList();

        /// <summary>Null when tesseract has no data for the language.</summary>
        public static OcrEngine TryCreateFromLanguage(Language language) =>
            Installed().Contains(language.Iso639) ? new OcrEngine(language.Iso639, language) : null;

        public static OcrEngine TryCreateFromUserProfileLanguages() =>
            CultureInfo.CurrentUICulture.Name == "" ? null : TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));

        /// <summary>Words of tesseract's TSV (level 5), grouped by block, paragraph and line in reading order; boxes in pixels.</summary>
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var png = new MemoryStream();
            bitmap.Pixels.Save(png, ImageFormat.Png);
            var words = Tesseract("stdin stdout -l " + _code + " tsv", png.ToArray()).Skip(1)
                .Select(row => row.Split('\t')).Where(c => c.Length == 12 && c[0] == "5" && c[11].Trim() != "");
            var lines = words.GroupBy(c => c[1] + "." + c[2] + "." + c[3] + "." + c[4])
                .Select(line => new OcrLine { Words = line.Select(c => new OcrWord
                {
                    Text = c[11],
                    BoundingRect = new Rect(double.Parse(c[6]), double.Parse(c[7]), double.Parse(c[8]), double.Parse(c[9])),
                }).ToList() }).ToList();
            return Task.FromResult(new OcrResult { Lines = lines });
        }

        private static string[] Installed() => Tesseract("--list-langs", null).Skip(1).Select(l => l.Trim()).ToArray();

        private static string[] Tesseract(string arguments, byte[] input)
        {
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
