/*
 * Keeps a JSON file of trusted SSH host key fingerprints, at most one per host and port, and sorts
 * a presented key into unknown, matching or changed. The constructor loads and validates the file.
 * Check, Trust and Forget share the in-memory list under one lock.
 */
using Renci.SshNet.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneVan.Core;

public enum TrustDecision { Unknown, Match, Changed }

public sealed record HostIdentity(string Host,int Port,string Algorithm,string Fingerprint,DateTimeOffset TrustedAt);

public sealed class HostKeyStore
{
    private readonly string path; private readonly List<HostIdentity> keys; private readonly object gate=new();

    public HostKeyStore(string directory)
    {
        path=Path.Combine(directory,"trusted-hosts.json");
        keys=File.Exists(path)
            ? JsonSerializer.Deserialize<List<HostIdentity>>(AtomicFile.Read(path,4194304L),Json.Options)??throw new InvalidDataException("Invalid trust store.")
            : [];
        // Rejects the whole file for over 2000 entries, a blank host, a fingerprint not shaped
        // like Fingerprint's output (7-character prefix plus 43 Base64 characters of a 32-byte
        // hash), or two entries for one endpoint.
        if(keys.Count>2000 || keys.Any(k=>string.IsNullOrWhiteSpace(k.Host) || !k.Fingerprint.StartsWith("SHA256:",StringComparison.Ordinal) || k.Fingerprint.Length!=50) || keys.Select(k=>Endpoint(k.Host,k.Port)).Distinct().Count()!=keys.Count)
            throw new InvalidDataException("Invalid trust store. Restore a trusted copy before connecting.");
    }

    /// <summary>
    /// Host matching ignores case: ("Srv",22) and ("srv",22) both give "srv:22".
    /// </summary>
    private static string Endpoint(string host,int port)=>host.ToLowerInvariant()+":"+port;
    public static string Fingerprint(byte[] key)=>"SHA256:"+Convert.ToBase64String(SHA256.HashData(key)).TrimEnd('=');

    public HostIdentity[] List(){lock(gate) return [.. keys];}

    public TrustDecision Check(string host,int port,string algorithm,string fingerprint)
    {
    lock(gate){
        // SingleOrDefault relies on the uniqueness checked at load; duplicates would throw here.
        var key=keys.SingleOrDefault(k=>Endpoint(k.Host,k.Port)==Endpoint(host,port));
        return key is null?TrustDecision.Unknown:key.Algorithm==algorithm && key.Fingerprint==fingerprint?TrustDecision.Match:TrustDecision.Changed;
    }
    }

    public void Trust(HostIdentity key)
    {
        lock(gate){
        // A changed key is refused, not replaced; Forget must remove the endpoint first.
        if(Check(key.Host,key.Port,key.Algorithm,key.Fingerprint)==TrustDecision.Changed)throw new InvalidOperationException("Host key changed. Connection blocked.");
        if(Check(key.Host,key.Port,key.Algorithm,key.Fingerprint)==TrustDecision.Match)return;
        // The new list is written before memory changes, so a throwing write leaves keys as it
        // was.
        var updated=keys.Append(key).ToList();
        AtomicFile.Write(path,JsonSerializer.Serialize(updated,Json.Options));
        keys.Add(key);
        }
    }

    public void Forget(string host,int port){
        lock(gate){
        // An absent endpoint removes nothing, but the file is still rewritten.
        var updated=keys.Where(k=>Endpoint(k.Host,k.Port)!=Endpoint(host,port)).ToList();
        AtomicFile.Write(path,JsonSerializer.Serialize(updated,Json.Options));
        keys.Clear();keys.AddRange(updated);
        }
    }
}
