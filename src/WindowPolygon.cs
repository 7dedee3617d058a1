namespace InstaPort
{
    internal sealed class WindowPolygon { }
}
