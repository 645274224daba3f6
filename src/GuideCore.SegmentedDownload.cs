/*
 * Downloads an artifact into a part file preallocated to full size, in fixed-size chunks fetched
 * with HTTP range requests, and keeps a '1'/'0' map of finished chunks saved as JSON in the meta
 * file so a later run can resume. SegmentedDownloadAsync first picks a starting state: resume a
 * format-2 map, convert a plain byte prefix into a map, or start fresh. A fresh start fetches
 * chunk 0 on its own to learn the ETag. Parallel WorkerAsync loops then claim free chunks, fetch
 * each with FetchChunkAsync and record it under job.gate. The first fatal error cancels the shared
 * linked source; ranges being refused yields false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanveTix
{
  public sealed partial class GuideCore : IDisposable
  {
    async Task<bool> SegmentedDownloadAsync(Artifact artifact, string part, string meta, PartialDownload state, FailureBudget budget, CancellationToken token)
    {
      var job = new SegmentJob { artifact = artifact, part = part, meta = meta };
      // Resume only if the file is already full size and the map has one flag per chunk, e.g.
      // 10,000,001 bytes with 4,000,000-byte chunks gives (10,000,001 + 3,999,999) / 4,000,000 = 3
      // flags.
      if (state != null && state.format == 2 && state.chunk > 0 && File.Exists(part) && new FileInfo(part).Length == artifact.bytes && state.done != null && state.done.Length == (int)((artifact.bytes + state.chunk - 1) / state.chunk))
      {
        job.chunk = state.chunk;
        job.done = state.done.Select(c => c == '1').ToArray();
        job.state = state;
      }
      else if (state != null && state.format != 2 && File.Exists(part) && new FileInfo(part).Length > 0 && new FileInfo(part).Length < artifact.bytes)
      {
        long existing = new FileInfo(part).Length;
        job.chunk = ChunkBytes;
        int count = (int)((artifact.bytes + job.chunk - 1) / job.chunk);
        job.done = new bool[count];
        // A chunk counts as done only when its inclusive last byte lies inside the existing
        // prefix, e.g. 5,000,000 existing bytes marks chunk 0 (ending 3,999,999) but not chunk 1
        // (ending 7,999,999).
        for (int i = 0; i < count; i++) job.done[i] = job.ChunkEnd(i) < existing;
        // Free space must exceed the bytes still missing plus a 64 MiB margin.
        Need(new DriveInfo(Path.GetPathRoot(part)).AvailableFreeSpace > artifact.bytes - existing + 67108864L, "磁碟空間不足，請先釋放下載空間（至少需要 " + Mb(artifact.bytes - existing + 67108864L) + " MB）。");
        // Growing the file to full length lets chunks be written at their own offsets.
        using (var file = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None))
          file.SetLength(artifact.bytes);
        job.state = new PartialDownload { url = artifact.url, sha256 = artifact.sha256, bytes = artifact.bytes, etag = state.etag, format = 2, chunk = job.chunk, done = job.Map() };
        SaveJson(meta, job.state);
        Log("舊版續傳資料已轉換：已有 " + existing + " bytes");
      }
      else
      {
        // Without usable progress, stale part and meta files are discarded.
        DeleteQuietly(part);
        DeleteQuietly(meta);
        job.chunk = ChunkBytes;
        job.done = new bool[(int)((artifact.bytes + job.chunk - 1) / job.chunk)];
      }
      // Claims are per run only and are never saved.
      job.taken = new bool[job.done.Length];
      var meter = new ProgressMeter(this, artifact.fileName, artifact.bytes, job.DoneBytes);
      meter.Report(null);

      // The state is still null here only on a fresh start.
      if (job.state == null)
      {
        Need(new DriveInfo(Path.GetPathRoot(part)).AvailableFreeSpace > artifact.bytes + 67108864L, "磁碟空間不足，請先釋放下載空間（至少需要 " + Mb(artifact.bytes + 67108864L) + " MB）。");
        while (true)
        {
          token.ThrowIfCancellationRequested();
          TimeSpan delay;
          try
          {
            using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
              if (file.Length != artifact.bytes) file.SetLength(artifact.bytes);
            // Chunk 0 is fetched with no ETag to compare, and the ETag it returns becomes the one
            // every later chunk must match.
            var etag = await FetchChunkAsync(job, 0, null, meter, budget, token).ConfigureAwait(false);
            job.done[0] = true;
            job.state = new PartialDownload { url = artifact.url, sha256 = artifact.sha256, bytes = artifact.bytes, etag = etag, format = 2, chunk = job.chunk, done = job.Map() };
            // Without a strong ETag the map is not saved, so this run continues but cannot be
            // resumed.
            if (etag != null) SaveJson(meta, job.state);
            else Log("伺服器沒有提供 ETag，這次下載無法跨次續傳");
            break;
          }
          catch (RangeNotSupported)
          {
            return false;
          }
          catch (InvalidDataException)
          {
            throw;
          }
          catch (Exception error)
          {
            // Any failure during cancellation surfaces as cancellation.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            if (!IsRetryable(error)) throw;
            Log("第一段下載失敗 " + ShortUrl(artifact.url) + " 原因 " + error.GetType().Name + ": " + error.Message);
            int failures;
            // The shared budget decides whether to give up, and its failure count sets the
            // backoff.
            if (!budget.Register(error, out failures)) throw;
            meter.Report("連線不穩，正在自動重試（第 " + failures + " 次）… ");
            delay = Backoff(failures, error);
          }
          await Task.Delay(delay, token).ConfigureAwait(false);
        }
      }

      // A single-chunk file finishes here without starting workers.
      if (job.AllDone) return true;

      using (job.cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
      {
        // Never start more workers than there are missing chunks.
        int workers = Math.Min(MaxParallel, job.done.Count(d => !d));
        var tasks = new List<Task>();
        for (int i = 0; i < workers; i++) tasks.Add(WorkerAsync(job, meter, budget));
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (Exception) { }
        // Caller cancellation takes precedence over a recorded fatal error.
        token.ThrowIfCancellationRequested();
        if (job.fatal != null)
        {
          if (job.fatal is RangeNotSupported) return false;
          throw job.fatal;
        }
      }
      Need(job.AllDone, "下載尚未完成。");
      return true;
    }

    async Task WorkerAsync(SegmentJob job, ProgressMeter meter, FailureBudget budget)
    {
      // This token is cancelled by the caller or by any worker that hits a fatal error.
      var token = job.cancel.Token;
      int attempts = 0;
      while (!token.IsCancellationRequested)
      {
        int index = job.Take();
        // A negative index means nothing is left to claim, so the worker ends.
        if (index < 0) return;
        TimeSpan delay;
        try
        {
          await FetchChunkAsync(job, index, job.state.etag, meter, budget, token).ConfigureAwait(false);
          // The done and taken arrays and the saved state are shared by all workers, so the map is
          // rebuilt and saved under the lock.
          lock (job.gate)
          {
            job.done[index] = true;
            job.taken[index] = false;
            job.state.done = new string(job.done.Select(d => d ? '1' : '0').ToArray());
            if (job.state.etag != null) SaveJson(job.meta, job.state);
          }
          // Backoff restarts from the first step after a success.
          attempts = 0;
          delay = TimeSpan.Zero;
        }
        catch (Exception error)
        {
          // Releasing the claim lets this or another worker take the chunk again.
          lock (job.gate) job.taken[index] = false;
          if (token.IsCancellationRequested) return;
          // These errors stop the whole job, and only the first one is kept.
          if (error is RangeNotSupported || error is InvalidDataException || !IsRetryable(error))
          {
            lock (job.gate) if (job.fatal == null) job.fatal = error;
            Log("分段下載停止 第 " + index + " 段 原因 " + error.GetType().Name + ": " + error.Message);
            try { job.cancel.Cancel(); } catch (Exception) { }
            return;
          }
          Log("分段下載中斷 第 " + index + " 段 原因 " + error.GetType().Name + ": " + error.Message);
          int failures;
          if (!budget.Register(error, out failures))
          {
            lock (job.gate) if (job.fatal == null) job.fatal = error;
            try { job.cancel.Cancel(); } catch (Exception) { }
            return;
          }
          attempts++;
          meter.Report("連線不穩，正在自動重試… ");
          // Backoff here uses this worker's own consecutive attempts, not the shared failure
          // count.
          delay = Backoff(attempts, error);
        }
        if (delay > TimeSpan.Zero)
        {
          try { await Task.Delay(delay, token).ConfigureAwait(false); }
          catch (OperationCanceledException) { return; }
        }
      }
    }

    async Task<string> FetchChunkAsync(SegmentJob job, int index, string etag, ProgressMeter meter, FailureBudget budget, CancellationToken token)
    {
      // Ends are inclusive, so chunk 1 of 4,000,000-byte chunks spans 4,000,000 to 7,999,999.
      long start = job.ChunkStart(index);
      long end = job.ChunkEnd(index);
      long length = end - start + 1;
      long received = 0;
      try
      {
        using (var response = await SendRangeAsync(job.artifact.url, start, end, etag, token).ConfigureAwait(false))
        {
          if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) throw new RangeNotSupported();
          CheckStatus(response);
          // A plain 200 is accepted only when the request covered the whole file.
          if (response.StatusCode == HttpStatusCode.OK)
          {
            if (start != 0 || end != job.artifact.bytes - 1) throw new RangeNotSupported();
          }
          else
          {
            var range = response.Content.Headers.ContentRange;
            // A partial response must echo the exact range and the expected total size.
            if (range == null || range.From != start || range.To != end || range.Length != job.artifact.bytes) throw new RangeNotSupported();
          }
          if (response.Content.Headers.ContentLength.HasValue)
            Need(response.Content.Headers.ContentLength.Value == length, "下載大小與官網版本資料不一致。");
          var tag = response.Headers.ETag;
          string serverEtag = tag != null && !tag.IsWeak ? tag.ToString() : null;
          // A changed ETag means the server file changed, so mixing its bytes into the part file
          // is refused.
          if (etag != null && serverEtag != null && serverEtag != etag) throw new RangeNotSupported();
          using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
          using (var output = new FileStream(job.part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 65536, true))
          {
            output.Position = start;
            var buffer = new byte[131072];
            int read;
            // Each read is capped at what remains, so a chunk never writes past its end.
            while (received < length && (read = await ReadWithStallGuard(input, buffer, (int)Math.Min(buffer.Length, length - received), token).ConfigureAwait(false)) > 0)
            {
              await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
              received += read;
              meter.Add(read);
              budget.Progress();
            }
            // Data is flushed to disk before the caller marks the chunk done.
            output.Flush(true);
          }
          if (received != length) throw new IOException("連線提前結束（第 " + index + " 段收到 " + received + " / " + length + " bytes）");
          return serverEtag ?? etag;
        }
      }
      catch (Exception)
      {
        // Progress counted for a failed chunk is removed so a retry does not count it twice.
        if (received > 0) meter.Add(-received);
        throw;
      }
    }
  }
}
