/*
 * Installer service commands numbered 0 to 12; None is last, not zero, so
 * default(InstallerServiceCommand) is Next.
 */
namespace SupportLib.Services
{
    public enum InstallerServiceCommand
    {
        Next = 0,
        ChooseAllProducts = 1,
        InsertPath = 2,
        InsertEmail = 3,
        InsertPassword = 4,
        Authorize = 5,
        WriteLicence = 6,
        SelectLicenceAutomaticaly = 7,
        SelectLicenceComplete = 8,
        NotAllowToRun = 9,
        SkipTest = 10,
        Finish = 11,
        None = 12
    }
}
