// Signs a user in to the account service, as a caller of SupportLib does.
// Usage: mono Example.exe LOCALIZATION LOGIN PASSWORD
using System;
using InstGlobal.UserAuth;
using SupportLib;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            UserAreaFunctions.UserAreaLocalization.Localization = args[0];
            var operations = new UserOperations();
            operations.Init();
            if (!operations.Initialized)
            {
                Console.WriteLine("Could not initialise SupportLib for localization " + args[0]);
                return 1;
            }
            operations.GetUserDone = (user, errCode) => Console.WriteLine(errCode + ": " + Utils.ToMessage(errCode));
            operations.GetUser(new User { Login = args[1], Password = args[2] });
            return 0;
        }
    }
}
