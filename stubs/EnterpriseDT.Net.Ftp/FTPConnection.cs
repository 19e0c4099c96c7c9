// Stand-in for EnterpriseDT.Net.Ftp.FTPConnection, which no registry here serves: only the members
// that MainApplication calls, handing the work on to FluentFTP.
using System.Linq;
using FluentFTP;
using FluentFTP.Exceptions;

namespace EnterpriseDT.Net.Ftp
{
    public class FTPConnection
    {
        private FtpClient m_Client;

        public string ServerAddress { get; set; }
        public string ServerDirectory { get; set; }
        public int ServerPort { get; set; } = 21;
        public string UserName { get; set; }
        public string Password { get; set; }

        public void Connect()
        {
            m_Client = new FtpClient(ServerAddress, UserName, Password, ServerPort);
            m_Client.Connect();
            if (!string.IsNullOrEmpty(ServerDirectory))
            {
                m_Client.SetWorkingDirectory(ServerDirectory);
            }
        }

        /// <summary>
        /// The names of the files in the working directory; folders are left out.
        /// </summary>
        public string[] GetFiles()
        {
            return m_Client.GetListing().Where(item => item.Type == FtpObjectType.File).Select(item => item.Name).ToArray();
        }

        public byte[] DownloadByteArray(string remoteFile)
        {
            byte[] bytes;
            if (!m_Client.DownloadBytes(out bytes, remoteFile))
            {
                throw new FtpException("Failed to download " + remoteFile);
            }
            return bytes;
        }

        public void Close(bool abruptClose)
        {
            m_Client.Dispose();
        }
    }
}
