// Stand-in for the game's string hash: the same number for the same text in every run and on
// every machine (FNV-1a), unlike string.GetHashCode.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return (int)hash;
    }
}
