/*
 * Declares a three-member position enum and two fixed string constants; neither type holds state
 * or logic, so both only supply values to callers.
 */
namespace AntiCheat
{
    /// <summary>
    /// With no explicit values, the members map to 0, 1 and 2, so reordering them changes their
    /// underlying numbers.
    /// </summary>
    internal enum Position { First, Second, Third }

    internal static class EncodedConstants
    {
        /// <summary>
        /// Because these are const, their text is copied into callers at compile time, so any
        /// change needs those callers rebuilt.
        /// </summary>
        internal const string FirstPayload = "1W0d57EbcT7UNM/IghxFXKUy3vLfYAii99Auho/Wk11f7fQZ6dpN4+RUu2UwjI3mqo/ZoTVbj5/R/zsf1GMqRaJgx6IEqrBENkFjlDTM3pNOsY02zFSYevnr01U2LadYOkzQ8dEXqPR1G+LB/mUhJ/Uun/R2rG1KeM1zRSr0HnoWcQf9RLN0ns4HTpbeK4BWpaPfnUkhBQJOPIL3zjhqyeBrwL5BjZL9vRHkcPx5Se4R/e25ptTWgG/u1VqvQw9LKig8L87YN/L+gfaZwTKj4k2TdvVA9F7aL44zGMrZUYzDbGWfH8by66RpNGXGhppp9A1ZWkxrcBWIohdQ0MWOzQ==";

        internal const string SecondPayload = "68OTBH3LyA5CYGrAO31DYVqVNOB+ajIE5wvJ1Sp+03vWMW1kz7rHXxEkped5TQ22xkbBz+/jrweLS6leYL/yUtRGFutttKzmCOTMF3RruzV9WaFRiFzCyedJgCfE8u8CtiIIgFpLzNFTe6z6e3txkS84w2HhTHhpkca4WUqKPVftceGAdirgdfwOmjgZgS1eAQ2FbxOM/5h3de9nV2gcqodkRusMzugjVa+j+3bVbZZ5s1YVRccNbH8GRvXTK955PvZ4w3pppWEU7m0e3ugpGYpy2mij182xTvX+h0DLRiRLO7nF5PgCl0fSobPAeWAne6yVhH5mD+Z9R4eYORxf8Q==";
    }
}
