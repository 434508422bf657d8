/*
 * Connection path, credential and options, as built by WmiConnectionHelper.BuildWmiConnectionPath.
 */
using System.Net;
using WmiLight;

namespace Agent.Plugins.WinInfo.Models;

public record WmiConnectionSettings(string path, NetworkCredential credentials, WmiConnectionOptions options);
