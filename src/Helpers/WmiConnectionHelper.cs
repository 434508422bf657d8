/*
 * Turns a WmiConfig into the connection settings WmiLight needs: a credential holding the password
 * as a SecureString, options with package encryption switched on, and a path of the form
 * \\host\namespace.
 */
using System.Net;
using System.Security;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using WmiLight;

namespace Agent.Plugins.WinInfo.Helpers;

public static class WmiConnectionHelper
{
    public static WmiConnectionSettings BuildWmiConnectionPath(WmiConfig config)
    {
        SecureString securePassword = new();
        
        foreach (char c in config.Password)
        {
            securePassword.AppendChar(c);
        }

        NetworkCredential credentials = new(config.Username, securePassword);
        WmiConnectionOptions connectionOptions = new()
        {
            EnablePackageEncryption = true
        };
        // A null or empty Namespace falls back to Constants.WmiNamespace. For example, Host
        // "srv01" with Namespace root\cimv2 gives the path \\srv01\root\cimv2.
        string rawNamespace = string.IsNullOrEmpty(config.Namespace) ? Constants.WmiNamespace : config.Namespace;
        string path = @"\\" + config.Host + @"\" + rawNamespace;

        return new WmiConnectionSettings(path, credentials, connectionOptions);
    }
}
