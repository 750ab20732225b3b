namespace GarleVik.Utils
{
    public enum BrowserEnum
    {
        Chrome,
        Edge,
        Firefox
    }
}
