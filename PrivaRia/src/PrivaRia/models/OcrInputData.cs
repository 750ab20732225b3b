/*
 * OCR request deserialized from pipe JSON: the caller's uuid and raw image bytes.
 */
namespace PrivaRia.models
{
    public class OcrInputData
    {
        public string uuid { get; set; }
        public byte[] data { get; set; }
    }
}
