namespace InstaPort
{
    internal struct JoinRecord { }
}
