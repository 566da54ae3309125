// Stand-in for Chilkat's SSH/SFTP classes: Chilkat is not served here. Only the members that the plug-in
// calls, handing on to SSH.NET against a real SFTP server. No licence is held: UnlockComponent answers false.
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Chilkat
{
    public class Ssh
    {
        public Boolean UnlockComponent(String unlockCode)
        {
            return false;
        }
    }

    public class SFtp : IDisposable
    {
        private readonly Dictionary<String, String> _handles = new Dictionary<String, String>();
        private IPEndPoint _server;
        private SftpClient _client;

        public Int32 ConnectTimeoutMs { get; set; }
        public Int32 IdleTimeoutMs { get; set; }
        public String LastErrorText { get; private set; } = "";
        public Boolean LastMethodSuccess { get; private set; }

        // reaches the server; SSH.NET signs in and opens the SFTP channel in AuthenticatePw
        public Boolean Connect(String hostname, Int32 port)
        {
            return Run(() =>
            {
                using (TcpClient tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(hostname, port).Wait(ConnectTimeoutMs))
                        throw new TimeoutException("Timed out connecting to " + hostname + ":" + port);
                    _server = (IPEndPoint)tcp.Client.RemoteEndPoint;
                }
                return true;
            }, false);
        }

        public Boolean AuthenticatePw(String login, String password)
        {
            return Run(() =>
            {
                _client = new SftpClient(_server.Address.ToString(), _server.Port, login, password);
                _client.ConnectionInfo.Timeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs);
                _client.OperationTimeout = TimeSpan.FromMilliseconds(IdleTimeoutMs);
                _client.Connect();
                return true;
            }, false);
        }

        public Boolean InitializeSftp()
        {
            // Only reports whether the client is already connected, unlike Chilkat, whose
            // InitializeSftp starts the SFTP subsystem on the SSH connection.
            return Run(() => _client.IsConnected, false);
        }

        public String OpenDir(String path)
        {
            return Run(() =>
            {
                if (!_client.GetAttributes(path).IsDirectory)
                    throw new IOException(path + " is not a directory");
                return NewHandle(path);
            }, null);
        }

        public SFtpDir ReadDir(String handle)
        {
            return Run(() => new SFtpDir(_client.ListDirectory(_handles[handle])
                .Where(x => x.Name != "." && x.Name != "..")
                .Select(x => new SFtpFile() { Filename = x.Name }).ToList()), null);
        }

        public Boolean CloseHandle(String handle)
        {
            // An unknown handle gives false but still leaves LastMethodSuccess true in this stub,
            // as no exception is thrown; Chilkat reports a failure.
            return Run(() => _handles.Remove(handle), false);
        }

        public Boolean DownloadFileByName(String remotePath, String localPath)
        {
            return Run(() =>
            {
                using (FileStream file = File.Create(localPath))
                    _client.DownloadFile(remotePath, file);
                return true;
            }, false);
        }

        public Boolean RemoveFile(String remotePath)
        {
            return Run(() =>
            {
                _client.DeleteFile(remotePath);
                return true;
            }, false);
        }

        public Boolean CreateDir(String path)
        {
            return Run(() =>
            {
                _client.CreateDirectory(path);
                return true;
            }, false);
        }

        // the file is written by UploadFile, whole, over what is there
        public String OpenFile(String remotePath, String access, String createDisposition)
        {
            // The access and createDisposition arguments are ignored, and no remote file is opened
            // or checked, unlike Chilkat, which opens the file as asked and fails when it cannot.
            return Run(() => NewHandle(remotePath), null);
        }

        public Boolean UploadFile(String handle, String localPath)
        {
            return Run(() =>
            {
                using (FileStream file = File.OpenRead(localPath))
                    _client.UploadFile(file, _handles[handle], true);
                return true;
            }, false);
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        private String NewHandle(String path)
        {
            String handle = Guid.NewGuid().ToString("N");
            _handles.Add(handle, path);
            return handle;
        }

        private T Run<T>(Func<T> action, T failed)
        {
            try
            {
                T result = action();
                LastMethodSuccess = true;
                LastErrorText = "";
                return result;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.GetBaseException().Message;
                return failed;
            }
        }
    }

    public class SFtpDir
    {
        private readonly List<SFtpFile> _files;

        public SFtpDir(List<SFtpFile> files)
        {
            _files = files;
        }

        public Int32 NumFilesAndDirs => _files.Count;

        public SFtpFile GetFileObject(Int32 index)
        {
            return _files[index];
        }
    }

    public class SFtpFile
    {
        public String Filename { get; set; }
    }
}
