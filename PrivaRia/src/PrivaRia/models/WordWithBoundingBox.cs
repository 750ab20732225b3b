/*
 * Copies one OCR word's text and bounding rectangle into plain fields, which Newtonsoft serializes
 * as text and bbox.
 */
using Windows.Media.Ocr;

namespace PrivaRia.models
{
    public class WordWithBoundingBox
    {
        public string text;
        public BoundingBox bbox;

        public WordWithBoundingBox(OcrWord ocrWord)
        {
            text = ocrWord.Text;
            bbox = new BoundingBox(ocrWord.BoundingRect.X, ocrWord.BoundingRect.Y, ocrWord.BoundingRect.Width, ocrWord.BoundingRect.Height);
        }
    }
}
