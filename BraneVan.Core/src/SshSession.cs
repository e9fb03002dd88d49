using Renci.SshNet;
using Renci.SshNet.Common;

namespace BraneVan.Core;

/// <summary>
/// One open connection of a saved profile: the SSH client, its terminal shell and, when the server
/// allows it, an SFTP client with the same login and host key check.
/// </summary>
public sealed class SshSession : IDisposable
{
    private readonly SshClient client; private readonly ShellStream shell; private readonly SftpClient? sftp;
    public string Id{get;}=Guid.NewGuid().ToString();
    public Profile Profile{get;}
    public bool HasSftp=>sftp is not null;

    /// <summary>
    /// Connects and logs in, blocking the calling thread. verify decides whether the server key is
    /// trusted; only then is secret asked for the password or key passphrase.
    /// </summary>
    public SshSession(Profile profile,Func<string?> secret,int keepAliveSeconds,Func<HostIdentity,bool> verify)
    {
        Profile=profile;Exception? failure=null;
        var login=new ConnectionInfo(profile.Host,profile.Port,profile.Username,new NoneAuthenticationMethod(profile.Username));
        // SFTP logs in with the method set here for the terminal, after the same host key check.
        void Check(object? sender,HostKeyEventArgs e)
        {
            try{
                e.CanTrust=verify(new HostIdentity(profile.Host,profile.Port,e.HostKeyName,HostKeyStore.Fingerprint(e.HostKey),DateTimeOffset.Now));
                if(e.CanTrust&&login.AuthenticationMethods[0] is NoneAuthenticationMethod){string? value=secret();login.AuthenticationMethods[0]=string.IsNullOrEmpty(profile.KeyPath)?new PasswordAuthenticationMethod(profile.Username,value??""):new PrivateKeyAuthenticationMethod(profile.Username,new PrivateKeyFile(profile.KeyPath,value));}
            }
            catch(Exception error){failure=error;e.CanTrust=false;}
        }
        client=new SshClient(login){KeepAliveInterval=TimeSpan.FromSeconds(keepAliveSeconds)};client.HostKeyReceived+=Check;
        try
        {
            client.Connect();
            shell=client.CreateShellStream("xterm-256color",80,24,0,0,65536);
            // Without SFTP the terminal still works; HasSftp tells the frontend.
            try{sftp=new SftpClient(login);sftp.HostKeyReceived+=Check;sftp.Connect();}catch{sftp?.Dispose();sftp=null;}
        }
        catch{client.Dispose();if(failure is not null)throw failure;throw;}
    }

    /// <summary>
    /// Waits for terminal output off the calling thread; 0 means the shell has ended.
    /// </summary>
    public Task<int> ReadAsync(byte[] buffer)=>Task.Run(()=>shell.Read(buffer,0,buffer.Length));
    public void Write(byte[] data){shell.Write(data,0,data.Length);shell.Flush();}
    public Task ResizeAsync(uint cols,uint rows)=>Task.Run(()=>shell.ChangeWindowSize(cols,rows,0,0));
    /// <summary>
    /// Gives up waiting after timeout, with the default value, so a stalled server cannot hold up
    /// the caller.
    /// </summary>
    public async Task<T?> RunWithTimeoutAsync<T>(Func<SshClient,T> operation,TimeSpan timeout){var task=Task.Run(()=>operation(client));return await Task.WhenAny(task,Task.Delay(timeout))==task?await task:default;}

    public Task<T> FilesAsync<T>(Func<SftpClient,T> operation,CancellationToken token)=>Task.Run(()=>operation(sftp??throw new InvalidOperationException("SFTP is unavailable.")),token);
    /// <summary>
    /// The folder's entries without "." and "..": folders first, then by name.
    /// </summary>
    public Task<object[]> ListAsync(string path,CancellationToken token)=>FilesAsync(c=>c.ListDirectory(path).Where(f=>f.Name is not "." and not "..").OrderBy(f=>!f.IsDirectory).ThenBy(f=>f.Name,StringComparer.Ordinal)
        .Select(f=>(object)new{name=f.Name,path=f.FullName,size=f.Length,isDirectory=f.IsDirectory,isLink=f.IsSymbolicLink,modified=f.LastWriteTimeUtc}).ToArray(),token);
    public Task UploadAsync(string local,string remote,Action<ulong> progress,CancellationToken token)=>FilesAsync(c=>{using var source=File.OpenRead(local);using var target=c.Open(remote,FileMode.Create,FileAccess.Write);return Copy(source,target,progress,token);},token);
    /// <summary>
    /// CreateNew makes sure a download only ever creates a new local file.
    /// </summary>
    public Task DownloadAsync(string remote,string local,Action<ulong> progress,CancellationToken token)=>FilesAsync(c=>{using var source=c.OpenRead(remote);using var target=new FileStream(local,FileMode.CreateNew,FileAccess.Write);return Copy(source,target,progress,token);},token);
    private static ulong Copy(Stream source,Stream target,Action<ulong> progress,CancellationToken token)
    {
        var buffer=new byte[65536];ulong done=0;
        for(int count;(count=source.Read(buffer))>0;){token.ThrowIfCancellationRequested();target.Write(buffer,0,count);progress(done+=(ulong)count);}
        return done;
    }

    public void Dispose(){shell.Dispose();sftp?.Dispose();client.Dispose();}
}
