/*
 * Holds the outcome of a license check, with the licensee and issue date when the payload could be
 * read.
 */
using CalvaTo.Licensing.Resources;

namespace CalvaTo.Licensing;

public record LicenseStatus(LicenseState State, string? LicensedTo, string? IssuedDate)
{
    public bool Ok => State == LicenseState.Valid;

    /// <summary>
    /// Valid appends the licensee name, and any state not listed falls to the default text.
    /// </summary>
    public string Summary => State switch
    {
        LicenseState.Valid       => StringTable.GetString05() + LicensedTo,
        LicenseState.Missing     => StringTable.GetString06(),
        LicenseState.Malformed   => StringTable.GetString07(),
        LicenseState.BadSignature => StringTable.GetString08(),
        LicenseState.WrongMachine => StringTable.GetString09(),
        _                        => StringTable.GetString10()
    };
}
