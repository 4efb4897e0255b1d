using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Services
{
    public delegate System.Threading.Tasks.Task DownloadDelegate(
        string url, string destino,
        IProgress<DownloadProgress> progresso, CancellationToken ct);
}
