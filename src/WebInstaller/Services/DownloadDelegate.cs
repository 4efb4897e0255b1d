/*
 * Signature for an asynchronous download of a URL to a destination, with progress and
 * cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeVik.WebInstaller.Services
{
    public delegate Task DownloadDelegate(
        string url, string destino,
        IProgress<DownloadProgress> progresso, CancellationToken ct);
}
