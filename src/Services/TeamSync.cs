/*
 * Keeps a per-team JSON file in the shared folder's "teams" subfolder in step with local services,
 * workspaces, settings and quick replies. Before anything is serialized, entries marked LocalOnly
 * are filtered out and the rest are cloned; service clones also have their per-user display and
 * notification fields cleared. The Fingerprint overloads serialize the same kind of TeamFile to a
 * string, leaving the revision fields at their defaults, so two states can be compared by content
 * alone. The write methods read the current file, pick a revision above both the caller's and the
 * file's, write a machine-named temp file, then swap it into place. File access is retried up to
 * five times, 300 ms apart, on IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class TeamSync
    {
        /// <summary>
        /// Trims the name, then replaces each character that Path reports as invalid in file names
        /// with '_'. For example, " A/B " becomes "A_B". A null or blank name gives null, which
        /// TeamPath treats as "no team".
        /// </summary>
        public static string SafeName(string team)
        {
            if (string.IsNullOrWhiteSpace(team)) return null;
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(team.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Returns null if either the folder or the team name is blank. Otherwise it returns
        /// &lt;shared&gt;/teams/&lt;safe&gt;.json, so "Sales" maps to shared\teams\Sales.json, the
        /// same form ListTeams turns back into a name.
        /// </summary>
        public static string TeamPath(string sharedFolder, string team)
        {
            string safe = SafeName(team);
            if (string.IsNullOrWhiteSpace(sharedFolder) || safe == null) return null;
            return Path.Combine(sharedFolder, "teams", safe + ".json");
        }

        /// <summary>
        /// A null input gives an empty list. Null entries and LocalOnly entries are dropped, and
        /// the rest are cloned, so the caller's objects are never placed in the result.
        /// </summary>
        public static List<WorkspaceItem> StripLocalWorkspaces(IEnumerable<WorkspaceItem> workspaces)
        {
            return (workspaces ?? new List<WorkspaceItem>())
                .Where(w => w != null && !w.LocalOnly)
                .Select(w => w.Clone())
                .ToList();
        }

        /// <summary>
        /// Besides dropping null and LocalOnly services, it resets icon, zoom, mute, badge,
        /// total-exclusion and custom script fields on each clone. As a result, these per-machine
        /// choices never reach a fingerprint or the team file.
        /// </summary>
        public static List<ServiceItem> StripLocal(IEnumerable<ServiceItem> services)
        {
            return services.Where(s => s != null && !s.LocalOnly).Select(s =>
            {
                var c = s.Clone();
                c.IconPath = null;
                c.CustomIcon = false;
                c.Zoom = 0;
                c.MuteNotifications = false;
                c.MuteSound = false;
                c.MuteUntilTicks = 0;
                c.HideBadge = false;
                c.ExcludeFromTotal = false;
                c.CustomJs = null;
                return c;
            }).ToList();
        }

        /// <summary>
        /// Services are ordered by Order and stripped; workspaces are cloned but keep LocalOnly
        /// entries in this overload. Revision, UpdatedAt, UpdatedBy and WriteId stay unset, so the
        /// string changes only when the listed content does.
        /// </summary>
        public static string Fingerprint(IEnumerable<ServiceItem> services, IEnumerable<WorkspaceItem> workspaces)
        {
            var file = new TeamFile
            {
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = (workspaces ?? new List<WorkspaceItem>()).Select(w => w.Clone()).ToList()
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(ms, file);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null for a null path or a missing file. FileShare.ReadWrite lets the read
        /// proceed while another process has the file open for writing. An IOException waits 300 ms
        /// and retries, up to 5 tries (about 1.5 s), then gives null. Deserialization errors are
        /// not caught and reach the caller. A null result can mean either no file or a file that
        /// stayed locked, which WriteV4 tells apart.
        /// </summary>
        public static TeamFile Read(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return new DataContractJsonSerializer(typeof(TeamFile)).ReadObject(fs) as TeamFile;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
            }
            return null;
        }

        /// <summary>
        /// The new revision is max(knownRevision, file revision) + 1, so a caller that knows 4
        /// while the file holds 6 writes 7, and the number never goes back. The returned TeamFile
        /// carries a fresh 32-hex-digit WriteId that is unique to this write.
        /// </summary>
        public static TeamFile WriteV2(string path, long knownRevision, List<ServiceItem> services, List<WorkspaceItem> workspaces)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var current = Read(path);
            var file = new TeamFile
            {
                Revision = Math.Max(knownRevision, current == null ? 0 : current.Revision) + 1,
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                UpdatedBy = Environment.MachineName,
                WriteId = Guid.NewGuid().ToString("N"),
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = workspaces.Select(w => w.Clone()).ToList()
            };
            // The machine name in the temp file name keeps two machines writing to the same shared
            // folder from using the same temp file.
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            // File.Replace swaps in the temp file when the target exists, and File.Move is used
            // when it does not. An IOException retries after 300 ms. Any other exception leaves
            // the loop at once.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Replace(temp, path, null);
                    else
                        File.Move(temp, path);
                    return file;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
                catch (Exception) { break; }
            }
            // Reached after five IOExceptions or one other exception: the temp file is copied over
            // the target with overwrite. A failure to delete the temp file is ignored and leaves
            // it behind.
            File.Copy(temp, path, true);
            try { File.Delete(temp); } catch { }
            return file;
        }

        /// <summary>
        /// Works like WriteV2 but also stores settings. A null settings argument keeps the settings
        /// already in the file, so a caller that has none does not erase them.
        /// </summary>
        public static TeamFile WriteV3(string path, long knownRevision, List<ServiceItem> services, List<WorkspaceItem> workspaces, TeamSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var current = Read(path);
            var file = new TeamFile
            {
                Revision = Math.Max(knownRevision, current == null ? 0 : current.Revision) + 1,
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                UpdatedBy = Environment.MachineName,
                WriteId = Guid.NewGuid().ToString("N"),
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = workspaces.Select(w => w.Clone()).ToList(),
                Settings = settings ?? (current == null ? null : current.Settings)
            };
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Replace(temp, path, null);
                    else
                        File.Move(temp, path);
                    return file;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
                catch (Exception) { break; }
            }
            File.Copy(temp, path, true);
            try { File.Delete(temp); } catch { }
            return file;
        }

        /// <summary>
        /// Like the two-list overload, but includes settings, so a settings change alone also
        /// changes the string.
        /// </summary>
        public static string Fingerprint(IEnumerable<ServiceItem> services, IEnumerable<WorkspaceItem> workspaces, TeamSettings settings)
        {
            var file = new TeamFile
            {
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = (workspaces ?? new List<WorkspaceItem>()).Select(w => w.Clone()).ToList(),
                Settings = settings
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(ms, file);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Skips null entries, null ids and LocalOnly entries, and prefixes each id by kind. A
        /// service and a workspace that are both "7" therefore give "s:7" and "w:7" without
        /// clashing. Duplicates are kept.
        /// </summary>
        public static List<string> KnownIds(IEnumerable<ServiceItem> services, IEnumerable<WorkspaceItem> workspaces)
        {
            var ids = new List<string>();
            foreach (var sv in services ?? new List<ServiceItem>())
                if (sv != null && sv.Id != null && !sv.LocalOnly) ids.Add("s:" + sv.Id);
            foreach (var ws in workspaces ?? new List<WorkspaceItem>())
                if (ws != null && ws.Id != null && !ws.LocalOnly) ids.Add("w:" + ws.Id);
            return ids;
        }

        /// <summary>
        /// Uses the same revision rule as WriteV2 but returns only the new number and sets no
        /// WriteId. When all five attempts hit IOException it throws instead of copying. Other
        /// exceptions from Replace or Move are not caught.
        /// </summary>
        public static long Write(string path, long knownRevision, List<ServiceItem> services, List<WorkspaceItem> workspaces)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var current = Read(path);
            long nextRev = Math.Max(knownRevision, current == null ? 0 : current.Revision) + 1;
            var file = new TeamFile
            {
                Revision = nextRev,
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                UpdatedBy = Environment.MachineName,
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = workspaces.Select(w => w.Clone()).ToList()
            };
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Replace(temp, path, null);
                    else
                        File.Move(temp, path);
                    return nextRev;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
            }
            throw new IOException("ملف الفريق مستخدم من جهاز آخر");
        }

        /// <summary>
        /// A null input gives an empty list. Null and LocalOnly replies are dropped, and the rest
        /// are ordered by Order and cloned.
        /// </summary>
        public static List<QuickReply> StripLocalReplies(IEnumerable<QuickReply> replies)
        {
            return (replies ?? new List<QuickReply>()).Where(r => r != null && !r.LocalOnly)
                .OrderBy(r => r.Order).Select(r => r.Clone()).ToList();
        }

        /// <summary>
        /// Unlike the two- and three-argument overloads, workspaces go through
        /// StripLocalWorkspaces, so LocalOnly workspaces do not affect the result. Quick replies
        /// are part of the fingerprint.
        /// </summary>
        public static string Fingerprint(IEnumerable<ServiceItem> services, IEnumerable<WorkspaceItem> workspaces,
            TeamSettings settings, IEnumerable<QuickReply> replies)
        {
            var file = new TeamFile
            {
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = StripLocalWorkspaces(workspaces),
                Settings = settings,
                QuickReplies = StripLocalReplies(replies)
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(ms, file);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Combines the revision rule of WriteV2 with carry-over from the current file. A null
        /// settings or a null replies argument keeps what the file already holds.
        /// </summary>
        public static TeamFile WriteV4(string path, long knownRevision, List<ServiceItem> services,
            List<WorkspaceItem> workspaces, TeamSettings settings, List<QuickReply> replies)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var current = Read(path);
            // A file that stays locked reads as null; writing then would drop what only it holds.
            if (current == null && File.Exists(path)) throw new IOException("ملف الفريق مستخدم من جهاز آخر");
            var file = new TeamFile
            {
                Revision = Math.Max(knownRevision, current == null ? 0 : current.Revision) + 1,
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                UpdatedBy = Environment.MachineName,
                WriteId = Guid.NewGuid().ToString("N"),
                Services = StripLocal(services.OrderBy(x => x.Order)),
                Workspaces = StripLocalWorkspaces(workspaces),
                Settings = settings ?? (current == null ? null : current.Settings),
                QuickReplies = replies != null ? StripLocalReplies(replies) : (current == null ? null : current.QuickReplies),
                AdminHash = current == null ? null : current.AdminHash,
                AdminSalt = current == null ? null : current.AdminSalt
            };
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Replace(temp, path, null);
                    else
                        File.Move(temp, path);
                    return file;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
                catch (Exception) { break; }
            }
            File.Copy(temp, path, true);
            try { File.Delete(temp); } catch { }
            return file;
        }

        /// <summary>
        /// Read-modify-write. If Read gives null, it returns null without writing anything. The
        /// revision is the file's own plus one, with no caller revision to compare against. Only
        /// File.Replace is tried; if the file vanished after the read, the FileNotFoundException
        /// (an IOException) is retried and the copy fallback then recreates it.
        /// </summary>
        public static TeamFile Update(string path, Action<TeamFile> modify)
        {
            var file = Read(path);
            if (file == null) return null;
            // modify runs before the stamping below, so any Revision, UpdatedAt, UpdatedBy or
            // WriteId it sets is overwritten. The revision is incremented from whatever value
            // modify leaves.
            modify(file);
            file.Revision = file.Revision + 1;
            file.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            file.UpdatedBy = Environment.MachineName;
            file.WriteId = Guid.NewGuid().ToString("N");
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    File.Replace(temp, path, null);
                    return file;
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                }
                catch (Exception) { break; }
            }
            File.Copy(temp, path, true);
            try { File.Delete(temp); } catch { }
            return file;
        }

        /// <summary>قائمة الفرق اللي فالبوكس المشترك (ملفات teams/&lt;اسم&gt;.json)</summary>
        public static List<string> ListTeams(string sharedFolder)
        {
            // A blank folder or a missing teams directory gives an empty list. Names are the file
            // names without ".json", sorted case-insensitively in the current culture, so they
            // appear in SafeName form.
            if (string.IsNullOrWhiteSpace(sharedFolder)) return new List<string>();
            string dir = Path.Combine(sharedFolder, "teams");
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>ينشئ ملف فريق جديد لو مش موجود (يرجع الملف، أو null لو موجود مسبقاً)</summary>
        public static TeamFile CreateNew(string path, TeamFile file)
        {
            // The teams directory is created first. If the file already exists it is left
            // untouched and null is returned. Otherwise the caller's object is stamped with
            // revision 1 and returned. If the path appears between the existence check and
            // File.Move, the IOException from the move reaches the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) return null;
            file.Revision = 1;
            file.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            file.UpdatedBy = Environment.MachineName;
            file.WriteId = Guid.NewGuid().ToString("N");
            string temp = path + "." + Environment.MachineName + ".tmp";
            using (var fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(TeamFile)).WriteObject(fs, file);
            File.Move(temp, path);
            return file;
        }

        /// <summary>
        /// Extends the KnownIds list with "q:"-prefixed ids of quick replies, using the same null,
        /// missing-id and LocalOnly filtering.
        /// </summary>
        public static List<string> KnownIdsV2(IEnumerable<ServiceItem> services, IEnumerable<WorkspaceItem> workspaces, IEnumerable<QuickReply> replies)
        {
            var ids = KnownIds(services, workspaces);
            foreach (var q in replies ?? new List<QuickReply>())
                if (q != null && q.Id != null && !q.LocalOnly) ids.Add("q:" + q.Id);
            return ids;
        }
    }
}
