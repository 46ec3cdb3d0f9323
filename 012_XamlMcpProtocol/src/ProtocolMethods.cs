/*
 * Holds the protocol's method names as string constants. Code that sends a request and code that
 * dispatches it can then compare against one shared spelling instead of repeated literals.
 */
namespace XamlMcp.Protocol;

public static class ProtocolMethods
{
    public const string GetTree = "getTree";
    public const string Search = "search";
    public const string GetAncestors = "getAncestors";
    public const string GetProps = "getProps";
    public const string SetProp = "setProp";
    public const string GetStyles = "getStyles";
    public const string GetResources = "getResources";
    public const string Screenshot = "screenshot";
    public const string PseudoClass = "pseudoClass";
    public const string Input = "input";
    public const string InvokeAction = "invokeAction";
    public const string GetAssets = "getAssets";
    public const string OpenAsset = "openAsset";
    public const string GetCapabilities = "getCapabilities";
    /// <summary>The first request on a connection; every other method is refused until it succeeds.</summary>
    public const string Authenticate = "authenticate";
}
