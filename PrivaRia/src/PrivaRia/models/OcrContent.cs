/*
 * OCR reply serialized to JSON: request uuid, recognized words, and error text on failure.
 */
using System.Collections.Generic;

namespace PrivaRia.models
{
    public class OcrContent
    {
        public string uuid {  get; set; }
        public List<WordWithBoundingBox> words { get; set; }
        public string error { get; set; }
        
    }
}
