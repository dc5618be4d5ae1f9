/// <summary>
/// Plain field-only classes: a release's server host and ports, revision, client hash, size and
/// download base; a payload paired with its signature; and a published client build.
/// </summary>
internal sealed class Release
{
    public string version;
    public string gameHost;
    public int gamePort;
    public int cachePort;
    public int revision;
    public string clientSha256;
    public long clientBytes;
    public string downloadBase;
}

internal sealed class UpdateEnvelope
{
    public string payload;
    public string signature;
}

internal sealed class PublishedClient
{
    public string version;
    public string clientSha256;
    public string clientPath;
    public long clientBytes;
}
