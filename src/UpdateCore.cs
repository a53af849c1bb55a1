/*
 * Runs the update check and the download. Check fetches a small JSON release record and validates
 * it. Download, called on the returned release, fetches the installer capped at the declared size,
 * re-checks size and SHA-256, saves it to a new per-download folder, adds a zone stream and
 * verifies its Authenticode signature before returning the path. UpdateCore holds the decisions
 * and customer texts that need no network. Every failure leaves as an UpdateException whose Kind
 * picks the RecoveryGuidance text, or as OperationCanceledException on cancellation, and a file
 * already written is removed when a later step fails.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace PcMaintenance {
    /// <summary>Pure decisions behind the update flow; tests call into this without a network.</summary>
    internal static class UpdateCore {
        /// <summary>
        /// Maximum length of the release notes shown to the customer, including the three-character
        /// ellipsis.
        /// </summary>
        private const int NoteLimit = 160;

        /// <summary>
        /// Failure categories carried by UpdateException.Kind; each maps to one RecoveryGuidance
        /// text.
        /// </summary>
        internal enum UpdateFailure {
            Network, Server, Size, Checksum, Signature, Canceled, Disk, Unknown,
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with no separators, the same form the release
        /// record carries.
        /// </summary>
        internal static string Sha256Hex(byte[] payload) {
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Size and SHA-256 gates. Returns a problem, or null when the download may be run.</summary>
        internal static string ValidateDownload(byte[] payload, int expectedBytes, string expectedSha256) {
            // Checks run in this order: empty, then exact length, then hash. So a truncated
            // download is reported as a size mismatch and never reaches hashing.
            if (payload == null || payload.Length == 0) {
                return "The download was empty. It was rejected and nothing was run.";
            }
            if (payload.Length != expectedBytes) {
                return "The download is " + payload.Length + " bytes but the release expects " + expectedBytes + ". "
                    + "It was rejected and nothing was run.";
            }
            // The comparison ignores case, so an uppercase hash in the release record still
            // matches. A null expected hash becomes empty and can never match.
            if (!string.Equals(Sha256Hex(payload), expectedSha256 ?? "", StringComparison.OrdinalIgnoreCase)) {
                return "The download checksum does not match the release. It was rejected and nothing was run.";
            }
            return null;
        }

        /// <summary>True only for a strictly newer version. Equal or older means a deliberate no-op.</summary>
        internal static bool IsNewer(Version available, Version installed) {
            return available > new Version(installed.Major, installed.Minor, installed.Build);
        }

        internal static string Notes(string notes) {
            if (string.IsNullOrEmpty(notes)) {
                return "No release notes were published for this version.";
            }
            // Line breaks become spaces so the notes fit on one status line. A 200-character note
            // becomes its first 157 characters plus "...". Notes of only whitespace pass the empty
            // check and come back as an empty string.
            string clean = notes.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return clean.Length > NoteLimit ? clean.Substring(0, NoteLimit - 3) + "..." : clean;
        }

        internal static string AvailableMessage(string version, string notes) {
            return "Version " + version + " is available. Release notes: " + Notes(notes);
        }

        /// <summary>A hard trust-chain verdict must never be waved through.</summary>
        internal static SignatureStatus StatusFromTrustResult(uint code) {
            // Zero is the only code read as a valid, trusted signature.
            if (code == 0) {
                return SignatureStatus.Trusted;
            }
            // These three codes are the only ones read as a file with no signature. Every other
            // nonzero result counts as Invalid.
            if (code == 0x800B0100 || code == 0x800B0003 || code == 0x800B0001) {
                return SignatureStatus.Unsigned;
            }
            return SignatureStatus.Invalid;
        }

        /// <summary>
        /// Returns null when the installer may be kept. An Invalid signature is rejected even when
        /// the release names no signer. With no signer declared, both unsigned and any trusted
        /// signer are accepted.
        /// </summary>
        internal static string SignatureProblem(SignatureStatus status, string actualSubject, string expectedSigner) {
            if (status == SignatureStatus.Invalid) {
                return "The installer has a damaged or untrusted digital signature. It was deleted and nothing was run.";
            }
            if (string.IsNullOrEmpty(expectedSigner)) {
                return null;
            }
            if (status != SignatureStatus.Trusted) {
                return "The release says it is signed by " + expectedSigner + " but the installer is unsigned. "
                    + "It was deleted and nothing was run.";
            }
            // Matching is a case-insensitive substring test on the certificate subject. A declared
            // signer "Example Publisher" passes for a subject such as "CN=Example Publisher,
            // O=Example Publisher". A null subject becomes empty and fails whenever a signer is
            // declared.
            if ((actualSubject ?? "").IndexOf(expectedSigner, StringComparison.OrdinalIgnoreCase) < 0) {
                return "The installer is signed by a different publisher than the release declares. "
                    + "It was deleted and nothing was run.";
            }
            return null;
        }

        /// <summary>
        /// Status text shown after a successful download; the Invalid case appears only if a caller
        /// labels a status that SignatureProblem would have rejected.
        /// </summary>
        internal static string SignatureLabel(SignatureStatus status, string actualSubject) {
            if (status == SignatureStatus.Trusted) {
                return "Publisher signature: valid (" + (string.IsNullOrEmpty(actualSubject) ? "publisher name unavailable" : actualSubject) + ").";
            }
            if (status == SignatureStatus.Unsigned) {
                return "Publisher signature: none (unsigned staging build). Size and SHA-256 were verified.";
            }
            return "Publisher signature: invalid.";
        }

        /// <summary>The guidance a customer reads when a part of the update fails. Always names what did and did
        /// not change, because the worst outcome is a customer who guesses.</summary>
        internal static string RecoveryGuidance(UpdateFailure failure) {
            // Every branch ends with the same statement that the installed version is unchanged.
            // The default branch covers Unknown and any value not listed.
            switch (failure) {
                case UpdateFailure.Network:
                    return "Could not reach the update server. Check your internet connection or proxy, then try again "
                        + "later. Your installed version was not changed.";
                case UpdateFailure.Server:
                    return "The update server sent an unexpected answer. Try again later; if it keeps happening, "
                        + "download the installer from the GitHub releases page. "
                        + "Your installed version was not changed.";
                case UpdateFailure.Size:
                    return "The download was larger or slower than allowed and was stopped. Try again on a faster "
                        + "connection. Your installed version was not changed.";
                case UpdateFailure.Checksum:
                    return "The downloaded file did not match the published checksum and was deleted. Try again; do not "
                        + "run any copy you received elsewhere. Your installed version was not changed.";
                case UpdateFailure.Signature:
                    return "The installer's signature check failed and the file was deleted. Do not install it. Report "
                        + "this to support. Your installed version was not changed.";
                case UpdateFailure.Canceled:
                    return "Download canceled. Any partial file was removed. Your installed version was not changed.";
                case UpdateFailure.Disk:
                    return "The installer could not be saved. Free some disk space in your user profile and try again. "
                        + "Your installed version was not changed.";
                default:
                    return "The update did not complete. Try again later. Recovery steps are in docs/RECOVERY.md. "
                        + "Your installed version was not changed.";
            }
        }

        /// <summary>
        /// Returns 0 when the total is unknown or nothing has arrived, and 100 once received
        /// reaches total. Otherwise the result is truncated: 5 of 8 bytes gives 500 / 8 = 62. The
        /// multiplication is done in long.
        /// </summary>
        internal static int DownloadPercent(long received, long total) {
            if (total <= 0 || received <= 0) {
                return 0;
            }
            return received >= total ? 100 : (int)(received * 100 / total);
        }

        /// <summary>
        /// Depends only on whether a signer is configured; it does not check the installer.
        /// </summary>
        internal static string SignatureText(string signer) {
            if (string.IsNullOrEmpty(signer)) {
                return "Publisher signature: not configured (unsigned build).";
            }
            return "Publisher signature: declared but not verified by this version.";
        }

        internal static string VerifiedMessage(string signer) {
            return "Verified: size and SHA-256 match. " + SignatureText(signer)
                + " Close PC Maintenance, then run the installer from the download folder.";
        }

        internal enum SignatureStatus { Trusted, Unsigned, Invalid, }
    }

    /// <summary>
    /// Carries the failure category next to the customer-facing message, so callers can pick the
    /// matching RecoveryGuidance text.
    /// </summary>
    internal sealed class UpdateException : Exception {
        internal readonly UpdateCore.UpdateFailure Kind;
        internal UpdateException(UpdateCore.UpdateFailure kind, string message) : base(message) {
            Kind = kind;
        }
    }

    [DataContract]
    internal sealed class UpdateRelease {
        /// <summary>Tests repoint this at a local server; production always uses the default.</summary>
        internal static string Root = DefaultRoot;
        internal const string DefaultRoot = "https://updates.example/pc-maintenance/";
        /// <summary>
        /// Upper bound for the declared installer size, 32 MiB; Read rejects any record above it.
        /// </summary>
        internal const int Limit = 32 * 1024 * 1024;

        [DataMember(Name = "version", IsRequired = true)] public string VersionText { get; private set; }
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; private set; }
        [DataMember(Name = "bytes", IsRequired = true)] public int Bytes { get; private set; }
        [DataMember(Name = "signer", IsRequired = false)] public string Signer { get; private set; }
        /// <summary>
        /// Not part of the JSON. Read fills it only after validation, and Installer depends on it
        /// being set.
        /// </summary>
        internal Version Version;

        /// <summary>
        /// Builds the installer file name from the three-part version, which is both the server
        /// path and the name saved on disk.
        /// </summary>
        internal string Installer {
            get {
                return "PcMaintenanceSetup-" + Version.ToString(3) + ".exe";
            }
        }

        internal static UpdateRelease Read(Stream data) {
            // Members marked IsRequired that are missing make ReadObject throw
            // SerializationException, which Check turns into a Server failure.
            UpdateRelease release = (UpdateRelease)new DataContractJsonSerializer(typeof(UpdateRelease)).ReadObject(data);
            Version parsedVersion;
            if (release == null || !Version.TryParse(release.VersionText, out parsedVersion) || parsedVersion.Build < 0
                || parsedVersion.Revision != -1 || parsedVersion.ToString(3) != release.VersionText
                || !Regex.IsMatch(release.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") || release.Bytes <= 0
                || release.Bytes > Limit || (release.Signer != null
                    && (release.Signer.Length > 200 || release.Signer.Trim().Length == 0))) {
                throw new InvalidDataException("The server returned invalid release information.");
            }
            release.Version = parsedVersion;
            return release;
        }

        /// <summary>
        /// Downloads Root + name into memory, never keeping more than limit bytes. Progress reports
        /// arrive as pairs of bytes received and bytes expected.
        /// </summary>
        private static byte[] Fetch(string name, int limit, System.Threading.CancellationToken token, IProgress<long[]> progress) {
            // This assignment changes the protocol setting for the whole process, not just this
            // request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Root + name);
            // Redirects are not followed, so only a direct 200 from the configured root is
            // accepted.
            request.AllowAutoRedirect = false;
            // Both timeouts bound a single wait, either for the response or for one read. The
            // stopwatch adds a 120-second limit on the whole download.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try {
                // Cancellation aborts the request, which surfaces as a WebException or
                // IOException. The catch blocks below turn those into OperationCanceledException
                // when the token is set.
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream()) {
                    if (response.StatusCode != HttpStatusCode.OK) {
                        throw new UpdateException(UpdateCore.UpdateFailure.Server, "The update server returned an unexpected response.");
                    }
                    // A declared length over the limit is refused before any body is read.
                    if (response.ContentLength > limit) {
                        throw new UpdateException(UpdateCore.UpdateFailure.Size, "The update is larger than the release allows.");
                    }
                    // When the server sends no length, ContentLength is -1, so progress is
                    // measured against the limit instead.
                    long expected = response.ContentLength > 0 ? response.ContentLength : limit;
                    byte[] buffer = new byte[16 * 1024];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                        token.ThrowIfCancellationRequested();
                        // Checked before each write, so the buffer never grows past limit. The
                        // same failure kind covers a download that runs past 120 seconds.
                        if (output.Length + read > limit || watch.Elapsed.TotalSeconds > 120) {
                            throw new UpdateException(UpdateCore.UpdateFailure.Size, "The update download exceeded its size or time limit.");
                        }
                        output.Write(buffer, 0, read);
                        if (progress != null) {
                            progress.Report(new long[] { output.Length, expected });
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    return output.ToArray();
                }
            } catch (WebException exception) {
                if (token.IsCancellationRequested) {
                    throw new OperationCanceledException(token);
                }
                // The error response is disposed on the way out, so it does not hold a pooled
                // connection to the server.
                using (HttpWebResponse response = exception.Response as HttpWebResponse) {
                    if (response != null) {
                        // An HTTP error status is a Server failure. A WebException without a
                        // response, such as a DNS or connection failure, is a Network failure.
                        throw new UpdateException(UpdateCore.UpdateFailure.Server, "The update server answered " + (int)response.StatusCode + ".");
                    }
                }
                throw new UpdateException(UpdateCore.UpdateFailure.Network, exception.Message);
            } catch (IOException exception) {
                if (token.IsCancellationRequested) {
                    throw new OperationCanceledException(token);
                }
                throw new UpdateException(UpdateCore.UpdateFailure.Network, exception.Message);
            }
        }

        internal static UpdateRelease Check(System.Threading.CancellationToken token) {
            try {
                // The release record may be at most 8 KiB, and no progress is reported for it.
                using (MemoryStream data = new MemoryStream(Fetch("latest.json", 8 * 1024, token, null))) {
                    return Read(data);
                }
            } catch (InvalidDataException exception) {
                throw new UpdateException(UpdateCore.UpdateFailure.Server, exception.Message);
            } catch (System.Runtime.Serialization.SerializationException exception) {
                throw new UpdateException(UpdateCore.UpdateFailure.Server, exception.Message);
            }
        }

        /// <summary>
        /// Runs the same size and hash gates as Download, as a yes-or-no answer.
        /// </summary>
        internal bool Verify(byte[] payload) {
            return UpdateCore.ValidateDownload(payload, Bytes, Sha256) == null;
        }

        /// <summary>
        /// Returns the path of a verified installer. signatureLabel is set only on success; every
        /// failure throws.
        /// </summary>
        internal string Download(System.Threading.CancellationToken token, IProgress<long[]> progress, out string signatureLabel) {
            // The declared byte count is the download cap, so a larger body stops with a Size
            // failure before validation.
            byte[] payload = Fetch(Installer, Bytes, token, progress);
            string problem = UpdateCore.ValidateDownload(payload, Bytes, Sha256);
            if (problem != null) {
                // Every ValidateDownload problem, including an empty or wrongly sized body, is
                // reported under the Checksum kind.
                throw new UpdateException(UpdateCore.UpdateFailure.Checksum, problem);
            }
            // A new GUID folder for each download, so an earlier file can never be reused.
            // CreateNew below fails rather than overwrite.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PC Maintenance", "Updates", Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, Installer);
            try {
                Directory.CreateDirectory(folder);
                // The file is written before the signature check because WinVerifyTrust reads from
                // a path.
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) {
                    file.Write(payload, 0, payload.Length);
                }
                // The alternate data stream is opened through CreateFile and wrapped by handle,
                // because .NET Framework path APIs reject the colon in a stream name. A failed
                // open throws Win32Exception with the last error, which becomes a Disk failure.
                Microsoft.Win32.SafeHandles.SafeFileHandle stream = CreateFile(path + ":Zone.Identifier", 0x40000000,
                    0, IntPtr.Zero, 1, 0x80, IntPtr.Zero);
                try {
                    if (stream.IsInvalid) {
                        throw new System.ComponentModel.Win32Exception();
                    }
                    using (FileStream file = new FileStream(stream, FileAccess.Write))
                    using (StreamWriter writer = new StreamWriter(file)) {
                        writer.Write("[ZoneTransfer]\r\nZoneId=3\r\n");
                    }
                } finally {
                    stream.Dispose();
                }
                string subject;
                // The signature is checked after the zone stream is written, so a rejected file is
                // deleted along with its stream.
                UpdateCore.SignatureStatus status = Authenticode.Check(path, out subject);
                string signatureProblem = UpdateCore.SignatureProblem(status, subject, Signer);
                if (signatureProblem != null) {
                    throw new UpdateException(UpdateCore.UpdateFailure.Signature, signatureProblem);
                }
                signatureLabel = UpdateCore.SignatureLabel(status, subject);
                return path;
            } catch (Exception exception) {
                RemoveQuietly(path, folder);
                if (exception is UpdateException) {
                    throw;
                }
                if (exception is IOException || exception is UnauthorizedAccessException
                    || exception is System.ComponentModel.Win32Exception) {
                    throw new UpdateException(UpdateCore.UpdateFailure.Disk, exception.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Errors are swallowed so that cleanup never hides the original failure. Directory.Delete
        /// is not recursive, so the folder is removed only if it is empty once the file is gone.
        /// </summary>
        private static void RemoveQuietly(string path, string folder) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            try {
                if (Directory.Exists(folder)) {
                    Directory.Delete(folder, false);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);
    }

    /// <summary>Authenticode trust check through WinVerifyTrust; no side effects on the file itself.</summary>
    internal static class Authenticode {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfoData {
            /// <summary>
            /// Size must be set to the marshalled size of the struct before the call.
            /// </summary>
            internal uint Size;
            internal string Path;
            internal IntPtr File;
            internal IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustData {
            internal uint Size;
            internal IntPtr PolicyCallback;
            internal IntPtr SipClient;
            internal uint UiChoice;
            internal uint RevocationChecks;
            internal uint UnionChoice;
            internal IntPtr FileInfo;
            internal uint StateAction;
            internal IntPtr StateData;
            internal IntPtr UrlReference;
            internal uint ProviderFlags;
            internal uint UiContext;
            internal IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Checks the file's Authenticode signature without showing UI. The subject is read only
        /// for a trusted file and stays null if the certificate cannot be read.
        /// </summary>
        internal static UpdateCore.SignatureStatus Check(string path, out string subject) {
            subject = null;
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            FileInfoData fileInfo = new FileInfoData();
            fileInfo.Size = (uint)Marshal.SizeOf(typeof(FileInfoData));
            fileInfo.Path = path;
            // TrustData holds only a pointer to the file information, so the struct is copied into
            // unmanaged memory for the duration of the call.
            IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfoData)));
            try {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                TrustData data = new TrustData();
                data.Size = (uint)Marshal.SizeOf(typeof(TrustData));
                data.UiChoice = 2;
                data.RevocationChecks = 0;
                data.UnionChoice = 1;
                data.FileInfo = fileInfoPointer;
                data.StateAction = 0;
                data.ProviderFlags = 0x1000;
                uint result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                UpdateCore.SignatureStatus status = UpdateCore.StatusFromTrustResult(result);
                if (status == UpdateCore.SignatureStatus.Trusted) {
                    try {
                        // Only the signer certificate's subject is read, with no further chain
                        // check; WinVerifyTrust has already judged trust.
                        subject = X509Certificate.CreateFromSignedFile(path).Subject;
                    } catch (System.Security.Cryptography.CryptographicException) {
                        subject = null;
                    }
                }
                return status;
            } finally {
                // DestroyStructure frees the path string that StructureToPtr allocated, and it
                // must run before the block itself is freed.
                Marshal.DestroyStructure(fileInfoPointer, typeof(FileInfoData));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
