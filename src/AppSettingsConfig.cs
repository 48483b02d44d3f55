using Microsoft.Extensions.Configuration;

namespace TALVARIO.Util;
/// <summary>
/// Reads appsettings.json from the program's folder. A missing key gives null.
/// </summary>
public static class AppSettingsConfig
{
    private static readonly IConfiguration configuration = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .Build();

    public static string GetConfigValue(string key)
    {
        return configuration[key];
    }
}
