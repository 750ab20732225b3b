/*
 * Plain holder for one word's rectangle in image coordinates: top-left corner, width and height,
 * all stored as doubles.
 */
namespace PrivaRia.models
{
    public class BoundingBox
    {
        public double top;
        public double left;
        public double width;
        public double height;

        public BoundingBox(double left, double top, double width, double height)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }
    }
}
