namespace InstaPort
{
    internal sealed class StructuralReadiness { }
}
