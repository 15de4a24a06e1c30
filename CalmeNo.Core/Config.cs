/*
 * Holds the fixed service URLs and the script language tag used across the core.
 */
namespace CalmeNo.Core;

public static class Config
{
    public const string BackendUrl   = "https://api.service.example";
    public const string PricingUrl   = "https://www.service.example/pricing.html";
    public const string RhinoLang    = "csharp";
}
