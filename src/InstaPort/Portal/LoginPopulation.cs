namespace InstaPort
{
    internal static class LoginPopulation { }
}
