/*
 * Each accessor returns the Cache entry for its index when that entry is non-null, and otherwise
 * calls DecodeString with the same index and two fixed numbers.
 */
namespace App.Strings;

internal partial class StringTable
{
    public static string LoadString2533()
    {
        return Cache[2533] ?? DecodeString(2533, 51004, 12);
    }
    public static string LoadString2534()
    {
        // Across accessors, each second argument equals the previous call's second plus third
        // argument: 51004 + 12 = 51016.
        return Cache[2534] ?? DecodeString(2534, 51016, 37);
    }
    public static string LoadString2535()
    {
        return Cache[2535] ?? DecodeString(2535, 51053, 25);
    }
    public static string LoadString2536()
    {
        return Cache[2536] ?? DecodeString(2536, 51078, 5);
    }
    public static string LoadString2537()
    {
        return Cache[2537] ?? DecodeString(2537, 51083, 76);
    }
    public static string LoadString2538()
    {
        return Cache[2538] ?? DecodeString(2538, 51159, 16);
    }

    public static string LoadString2539()
    {
        return Cache[2539] ?? DecodeString(2539, 51175, 39);
    }

    public static string LoadString2540()
    {
        return Cache[2540] ?? DecodeString(2540, 51214, 44);
    }

    public static string LoadString2541()
    {
        return Cache[2541] ?? DecodeString(2541, 51258, 12);
    }

    public static string LoadString2542()
    {
        // The same chain holds here, 51258 + 12 = 51270.
        return Cache[2542] ?? DecodeString(2542, 51270, 15);
    }
}
