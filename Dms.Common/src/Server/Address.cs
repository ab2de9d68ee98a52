/*
 * Keeps one shared set of server base URLs and builds page URLs from them. Each URL is normalized
 * by GetBaseUriBuilder to scheme, host, port and an optional leading "/t-name/" segment, or to
 * null if it is empty or malformed. BestServerUrl takes the first non-null of the helper,
 * persistent helper and setup registry URLs. GetPageUriBuilder appends a page path to that base or
 * to an explicit server URL.
 */
using System;
using System.Text.RegularExpressions;
using Dms.Common.Configuration.Registry;

namespace Dms.Common.Server
{
  public class Address
  {
    private static Address _instance;
    private static readonly Regex TenantRx =
      new Regex(@"^(/t-([a-z0-9A-Z_]+)/)", RegexOptions.Compiled);
    private string _helperServerUrl;
    private string _persistentHelperServerUrl;
    private string _setupRegistryServerUrl;

    private Address()
    {
      // The setup registry URL is seeded at creation, so BestServerUrl has a fallback before
      // either helper URL is set.
      SetupRegistryServerUrl = ClientSetupRegConfig.Instance.ServerLinkAddress;
    }

    public static Address Instance => _instance ?? (_instance = new Address());

    public string BestServerUrl =>
      HelperServerUrl ?? PersistentHelperServerUrl ?? SetupRegistryServerUrl;

    public string HelperServerUrl
    {
      get => _helperServerUrl;
      // An empty or malformed value stores null, which makes BestServerUrl fall through to the
      // next candidate.
      set => _helperServerUrl = GetBaseUriBuilder(value)?.Uri.ToString();
    }

    public string PersistentHelperServerUrl
    {
      get => _persistentHelperServerUrl;
      set => _persistentHelperServerUrl = GetBaseUriBuilder(value)?.Uri.ToString();
    }

    public string SetupRegistryServerUrl
    {
      get => _setupRegistryServerUrl;
      set => _setupRegistryServerUrl = GetBaseUriBuilder(value)?.Uri.ToString();
    }
    
    #region METHODS

    public UriBuilder GetPageUriBuilder(string pagePath, string tenant = null,
      string actualServerUrl = null)
    {
      var serverUrl = GetBaseUriBuilder(actualServerUrl)?.Uri.ToString();
      
      var url = serverUrl ?? BestServerUrl;
      if (url == null)
        return null;

      var ub = new UriBuilder(url);
      if (pagePath == null)
        return ub;

      if(!string.IsNullOrEmpty(tenant))
        ub.Path = "/t-"+ tenant +"/";
      
      // The base path always ends in "/", so a leading slash is dropped to avoid a double slash.
      if (pagePath.StartsWith("/", StringComparison.Ordinal))
        pagePath = pagePath.Substring(1);
      ub.Path +=  pagePath;
      return ub;
    }

    private static UriBuilder CreateUriBuilder(string url)
    {
      if (string.IsNullOrEmpty(url))
        return null;
      
      try
      {
        UriBuilder ub = new UriBuilder(url);
        // Repeats until no "//" is left, because a single Replace turns "///" into "//".
        while (ub.Path.Contains("//"))
          ub.Path = ub.Path.Replace("//", "/");

        if (!ub.Path.EndsWith("/", StringComparison.Ordinal))
          ub.Path += "/";

        return ub;
      }
      catch (UriFormatException)
      {
        return null;
      }
    }

    private UriBuilder GetBaseUriBuilder(string url) => 
      GetBaseUriBuilder(url, out string _);

    public UriBuilder GetBaseUriBuilder(string url, out string tenant)
    {
      tenant = null;
      var ub = CreateUriBuilder(url);
      if (ub == null)
        return null;

      ub.Query = string.Empty;
      ub.Fragment = string.Empty;
      var match = TenantRx.Match(ub.Path);
      if (match.Success)
      {
        ub.Path = match.Groups[1].Value;
        tenant = match.Groups[2].Value;
      }
      else
      {
        ub.Path = "/";
      }
      return ub;
    }
    
    #endregion
  }
}
