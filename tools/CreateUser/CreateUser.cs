// Creates the API user in the site's membership store; run with a copy of site/web.config as its config file so the password hash matches the site's.
using System;
using System.Web.Security;

internal static class CreateUser
{
    // Usage: mono CreateUser.exe <App_Data folder>, with the user name and password in API_USER and API_PASSWORD.
    private static int Main(string[] args)
    {
        var userName = Environment.GetEnvironmentVariable("API_USER");
        var password = Environment.GetEnvironmentVariable("API_PASSWORD");
        if (args.Length != 1 || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine("usage: API_USER=name API_PASSWORD=secret mono CreateUser.exe <App_Data folder>");
            return 2;
        }
        AppDomain.CurrentDomain.SetData("DataDirectory", args[0]);

        // An existing user is replaced, so the password is always the one given now.
        if (Membership.GetUser(userName) != null)
        {
            Membership.DeleteUser(userName, true);
        }
        MembershipCreateStatus status;
        Membership.CreateUser(userName, password, userName + "@localhost", null, null, true, out status);
        if (status != MembershipCreateStatus.Success)
        {
            Console.Error.WriteLine($"Could not create user '{userName}': {status}");
            return 1;
        }
        Console.WriteLine($"User '{userName}' created.");
        return 0;
    }
}
