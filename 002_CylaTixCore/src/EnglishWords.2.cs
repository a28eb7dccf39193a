namespace CylaTix.Core
{
    public static partial class EnglishWords
    {
    }
}
