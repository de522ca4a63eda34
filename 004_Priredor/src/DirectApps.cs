/*
 * Decides whether an executable may join the list of apps that bypass the tunnel, and finds known
 * corporate VPN clients installed on the machine. Check runs a fixed sequence of gates and returns
 * one status string: path shape, filename deny lists, browser home, allowed roots, signer,
 * browser-engine traces, then list size; Named, Under, Kernel and ListedService are its helpers.
 * Installed locates each catalog app's folder from uninstall entries or fallback folders, and
 * Verified re-runs Check on the service executables found there. Signer runs WinVerifyTrust before
 * reading the certificate subject, and AdminOnly separately requires every level of a path to be
 * owned and writable only by the identities in TrustedOwners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace Priredor
{
    // 添加直连软件白名单。
    public static class DirectApps
    {
        /// <summary>
        /// Category value shared by every catalog entry below.
        /// </summary>
        public const string CorpVpn = "corp_vpn";
        /// <summary>
        /// Cap applied only when Check is given the already-added collection; a path already in
        /// that collection is not counted again.
        /// </summary>
        public const int Max = 16;

        /// <summary>
        /// Status strings returned by Check and Named. Ok and Unsigned both mean every gate passed;
        /// Unsigned only means no trusted signer subject was obtained.
        /// </summary>
        public const string Ok = "ok";
        public const string Unsigned = "unsigned";
        public const string DeniedBrowser = "denied_browser";
        public const string DeniedAI = "denied_ai";
        public const string DeniedShell = "denied_shell";
        public const string DeniedSystem = "denied_system";
        public const string DeniedProxy = "denied_proxy";
        public const string DeniedKernel = "denied_kernel";
        public const string DeniedLocation = "denied_location";
        public const string TooMany = "too_many";

        // 删除、改 ACL、改 Owner（含 GENERIC_ALL）。
        private const FileSystemRights Replace = FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete
            |FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership|(FileSystemRights)0x10000000;
        // Replace 再加写数据、追加、写扩展属性与属性（含 GENERIC_WRITE）。
        private const FileSystemRights Writes = Replace|FileSystemRights.WriteData|FileSystemRights.AppendData
            |FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes|(FileSystemRights)0x40000000;

        /// <summary>
        /// Uninstall holds substrings matched case-sensitively against uninstall entry names. Dirs
        /// are folders relative to each root. Services are filename patterns that may contain one
        /// *. Signers are prefixes compared with the certificate company. Entries with empty
        /// Services and Signers can still be located by Installed but never pass ListedService.
        /// </summary>
        public static readonly DirectApp[] Catalog = new DirectApp[]
        {
            // Dirs 是兜底目录，首载主力是 UninstallString。
            new DirectApp{ Id="globalprotect", Name="GlobalProtect", Category=CorpVpn,
                Uninstall=new[]{"GlobalProtect"},
                Dirs=new[]{"Palo Alto Networks\\GlobalProtect"},
                Services=new[]{"PanGPS.exe"}, UI=new[]{"PanGPA.exe"}, Signers=new[]{"Palo Alto Networks"} },
            new DirectApp{ Id="forticlient", Name="FortiClient", Category=CorpVpn,
                Uninstall=new[]{"FortiClient"},
                Dirs=new[]{"Fortinet\\FortiClient"},
                Services=new[]{"FortiSSLVPNdaemon.exe","ipsec.exe"}, UI=new[]{"FortiClient.exe","FortiTray.exe"}, Signers=new[]{"Fortinet"} },
            new DirectApp{ Id="cisco_secure_client", Name="思科 VPN", Category=CorpVpn,
                Uninstall=new[]{"Cisco Secure Client","Cisco AnyConnect"},
                Dirs=new[]{"Cisco\\Cisco Secure Client","Cisco\\Cisco AnyConnect Secure Mobility Client"},
                Services=new[]{"vpnagent.exe"}, UI=new[]{"csc_ui.exe","vpnui.exe"}, Signers=new[]{"Cisco Systems"} },
            new DirectApp{ Id="openvpn_connect", Name="OpenVPN Connect", Category=CorpVpn,
                Uninstall=new[]{"OpenVPN Connect"},
                Dirs=new[]{"OpenVPN Connect"},
                Services=new[]{"ovpnagent.exe","agent_ovpnconnect_*.exe","ovpnconnector.exe","ovpnhelper_service.exe"},
                UI=new[]{"OpenVPNConnect.exe"}, Signers=new[]{"OpenVPN"} },
            new DirectApp{ Id="ivanti", Name="Ivanti 安全接入", Category=CorpVpn,
                Uninstall=new[]{"Ivanti Secure Access","Pulse Secure"},
                Dirs=new[]{"Common Files\\Ivanti","Common Files\\Pulse Secure","Common Files\\Juniper Networks\\JUNS"},
                Services=new[]{"dsAccessService.exe"}, UI=new[]{"Pulse.exe"}, Signers=new[]{"Ivanti","Pulse Secure"} },
            new DirectApp{ Id="easyconnect", Name="深信服 EasyConnect", Category=CorpVpn,
                Uninstall=new[]{"EasyConnect"},
                Dirs=new[]{"Sangfor\\SSL"},
                Services=new[]{"ECAgent.exe"}, UI=new[]{"SangforCSClient.exe"}, Signers=new[]{"Sangfor"} },
            new DirectApp{ Id="atrust", Name="深信服 aTrust", Category=CorpVpn,
                Uninstall=new[]{"aTrust"},
                Dirs=new[]{"Sangfor\\aTrust"},
                Services=new string[0], UI=new string[0], Signers=new string[0] },
            new DirectApp{ Id="corplink", Name="飞连", Category=CorpVpn,
                Uninstall=new[]{"飞连","CorpLink","SealSuite"},
                Dirs=new string[0],
                Services=new string[0], UI=new string[0], Signers=new string[0] },
            new DirectApp{ Id="ioa", Name="腾讯 iOA", Category=CorpVpn,
                Uninstall=new[]{"iOA"},
                Dirs=new string[0],
                Services=new string[0], UI=new string[0], Signers=new string[0] }
        };

        /// <summary>
        /// Compared through Like, ignoring case; a match yields DeniedBrowser.
        /// </summary>
        public static readonly string[] DenyBrowsers = new[]
        {
            "chrome.exe","msedge.exe","firefox.exe","brave.exe","opera.exe","vivaldi.exe",
            "iexplore.exe","360se.exe","360chrome.exe","QQBrowser.exe","SogouExplorer.exe","2345Explorer.exe",
            "liebao.exe","Arc.exe","msedgewebview2.exe","chromium.exe","蜂速浏览器.exe"
        };
        /// <summary>
        /// A match yields DeniedAI.
        /// </summary>
        public static readonly string[] DenyAI = new[]
        {
            "claude.exe","codex.exe","codex-x86_64-pc-windows-msvc.exe","codex-aarch64-pc-windows-msvc.exe",
            "ChatGPT.exe","Cursor.exe","Windsurf.exe","Trae.exe","Perplexity.exe"
        };
        /// <summary>
        /// A match yields DeniedShell; python*.exe also covers versioned names such as
        /// python3.12.exe.
        /// </summary>
        public static readonly string[] DenyShells = new[]
        {
            "node.exe","bun.exe","deno.exe","python*.exe","py.exe","pyw.exe",
            "powershell.exe","powershell_ise.exe","pwsh.exe","cmd.exe","bash.exe","sh.exe",
            "wsl.exe","wslhost.exe","WindowsTerminal.exe","OpenConsole.exe","conhost.exe",
            "mintty.exe","git-bash.exe","curl.exe","wget.exe","java.exe","javaw.exe",
            "ssh.exe","plink.exe","putty.exe",
            "Code.exe","Code - Insiders.exe","VSCodium.exe","Zed.exe",
            "idea64.exe","pycharm64.exe","webstorm64.exe","goland64.exe","clion64.exe","rider64.exe",
            "datagrip64.exe","phpstorm64.exe","rubymine64.exe","studio64.exe"
        };
        /// <summary>
        /// A match yields DeniedSystem.
        /// </summary>
        public static readonly string[] DenySystem = new[]
        {
            "svchost.exe","explorer.exe","rundll32.exe","dllhost.exe","msiexec.exe",
            "mshta.exe","wscript.exe","cscript.exe","regsvr32.exe","RuntimeBroker.exe",
            "taskhostw.exe","sihost.exe","WmiPrvSE.exe"
        };
        /// <summary>
        /// Checked together with ProxyApps.Listed in Named; a hit on either yields DeniedProxy.
        /// </summary>
        public static readonly string[] DenyOwn = new[]
        {
            "Priredor.exe","priredor-client.exe","BrinoTra.exe","ObviVex.exe","wstunnel.exe"
        };
        /// <summary>
        /// Relative paths that Kernel probes in the executable's folder and in its parent; any one
        /// that exists marks the folder as carrying a browser engine.
        /// </summary>
        public static readonly string[] KernelMarks = new[]
        {
            "chrome_elf.dll","libcef.dll","resources\\app.asar","msedgewebview2.exe"
        };

        // SYSTEM/Admins/TrustedInstaller。
        private static readonly string[] TrustedOwners = new[]{"S-1-5-18","S-1-5-32-544","S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"};

        /// <summary>
        /// One located catalog app: the first candidate folder that held any .exe, plus the full
        /// paths under it whose filename matched one of the app's service patterns.
        /// </summary>
        public sealed class Found
        {
            public DirectApp App;
            public string Dir;
            /// <summary>
            /// Empty when the folder has executables but none of them match a service pattern.
            /// </summary>
            public string[] Services;
        }

        // WinVerifyTrust GENERIC_VERIFY_V2，不拉起 UI。
        [DllImport("wintrust.dll", CharSet=CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Marshaled into unmanaged memory by Trusted and pointed to by TrustData.pFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        private sealed class TrustFile
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(TrustFile));
            /// <summary>
            /// Marshaled as a Unicode string pointer because of the class CharSet; Trusted releases
            /// it with DestroyStructure.
            /// </summary>
            public string pcwszFilePath;
            public IntPtr hFile=IntPtr.Zero, pgKnownSubject=IntPtr.Zero;
        }
        // WINTRUST_DATA 布局。
        [StructLayout(LayoutKind.Sequential)]
        private sealed class TrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(TrustData));
            public IntPtr pPolicyCallbackData=IntPtr.Zero, pSIPClientData=IntPtr.Zero;
            public uint dwUIChoice=2; // WTD_UI_NONE
            public uint fdwRevocationChecks=0; // WTD_REVOKE_NONE
            public uint dwUnionChoice=1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            /// <summary>
            /// Set by Trusted: verify on the first call, close on the second.
            /// </summary>
            public uint dwStateAction;
            public IntPtr hWVTStateData=IntPtr.Zero, pwszURLReference=IntPtr.Zero;
            public uint dwProvFlags=0x1010; // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            public uint dwUIContext=0; // WTD_UICONTEXT_EXECUTE
            public IntPtr pSignatureSettings=IntPtr.Zero;
        }

        // 返回 Ok/Unsigned/TooMany/DeniedXXX 之一。
        public static string Check(string path, DirectProbe probe, ICollection<string> already = null)
        {
            // A null probe means the live machine environment.
            probe = probe ?? DirectProbe.Live();
            // A null probe.Reparse is passed through, so UsableApp falls back to its own reparse
            // walk.
            if(!RoutingValidator.UsableApp(path,p=>probe.Exists == null ? File.Exists(p) : probe.Exists(p),probe.Reparse)) return DeniedLocation;
            string file = Path.GetFileName(path);
            // Names are judged before any location rule, so a file named chrome.exe is
            // DeniedBrowser wherever it lives.
            string reason = Named(file); if(reason != null) return reason;
            // Anything under the detected browser's install folder is refused, even when its name
            // is on no deny list.
            if(probe.BrowserHome != null && Under(path,probe.BrowserHome)) return DeniedBrowser;
            // With no roots, every path fails the next gate with DeniedLocation.
            string[] roots = probe.Roots ?? new string[0];
            // 只放行 Roots 下的路径，WindowsApps 除外。
            if(!roots.Any(r => Under(path,r)) || roots.Any(r => Under(path,Path.Combine(r,"WindowsApps")))) return DeniedLocation;
            string s = null;
            // A signer hook that throws is treated as no signer, so the result is Unsigned rather
            // than an exception.
            try { if(probe.Signer != null) s = probe.Signer(path); } catch {}
            // 带浏览器内核痕迹的目录只放行名单内厂商的服务。
            if(!ListedService(file,s) && Kernel(path,probe.Exists == null ? new Func<string,bool>(File.Exists) : probe.Exists)) return DeniedKernel;
            // Example: with 16 paths already added, a new 17th path gets TooMany, but re-checking
            // one of the 16 in any letter case still passes.
            if(already != null && already.Count >= Max && !already.Any(a => string.Equals(a,path,StringComparison.OrdinalIgnoreCase))) return TooMany;
            return s == null ? Unsigned : Ok;
        }

        // 文件名黑名单。
        public static string Named(string file)
        {
            // An empty name, such as a path ending in a separator, is treated as a location
            // problem.
            if(string.IsNullOrEmpty(file)) return DeniedLocation;
            // List order decides the status when a name appears on several lists;
            // msedgewebview2.exe hits DenyBrowsers first.
            if(DenyBrowsers.Any(p => Like(file,p))) return DeniedBrowser;
            if(DenyAI.Any(p => Like(file,p))) return DeniedAI;
            if(DenyShells.Any(p => Like(file,p))) return DeniedShell;
            if(DenySystem.Any(p => Like(file,p))) return DeniedSystem;
            // 自身进程与代理名单中的进程。
            if(DenyOwn.Any(p => Like(file,p)) || ProxyApps.Listed(Path.GetFileNameWithoutExtension(file))) return DeniedProxy;
            // null means no list matched, and Check goes on to its location gates.
            return null;
        }

        // 文件名和发布者都要对上，才表示目录里真由该厂商服务拉起。
        public static bool ListedService(string file,string signer)
        {
            // A null or blank signer gives no company, so the result is false.
            string company = Company(signer);
            // The service pattern and the signer prefix must both match within the same catalog
            // entry, so a file named like one entry's service but signed by another entry's
            // company fails.
            return company != null && Catalog.Any(a => a.Services.Any(s => Like(file,s)) &&
                a.Signers.Any(k => company.StartsWith(k,StringComparison.OrdinalIgnoreCase)));
        }

        // 取 subject 的 O，缺失时退回 CN。
        public static string Company(string subject)
        {
            if(string.IsNullOrWhiteSpace(subject)) return null;
            string o = null, cn = null;
            // Example: CN=Tool, O="Example, Ltd", C=US splits into three parts; the O value is
            // unquoted to Example, Ltd and is returned instead of Tool.
            foreach(string part in SubjectParts(subject))
            {
                int i = part.IndexOf('=');
                // Parts with no key before '=' are skipped.
                if(i <= 0) continue;
                string k = part.Substring(0,i).Trim();
                string v = part.Substring(i+1).Trim();
                // Outer quotes are removed and doubled quotes collapse to one.
                if(v.Length >= 2 && v[0] == '"' && v[v.Length-1] == '"') v = v.Substring(1,v.Length-2).Replace("\"\"","\"");
                if(v.Length == 0) continue;
                // Only the first O and the first CN are kept.
                if(o == null && string.Equals(k,"O",StringComparison.OrdinalIgnoreCase)) o = v;
                if(cn == null && string.Equals(k,"CN",StringComparison.OrdinalIgnoreCase)) cn = v;
            }
            return o ?? cn;
        }

        // subject 按引号外的逗号切分。
        private static IEnumerable<string> SubjectParts(string subject)
        {
            var part = new StringBuilder(); bool quoted = false;
            foreach(char ch in subject)
            {
                // The quote is kept in the part so that Company can strip it later.
                if(ch == '"') quoted = !quoted;
                if(ch == ',' && !quoted) { yield return part.ToString(); part.Clear(); continue; }
                part.Append(ch);
            }
            // The text after the last comma is the final part; an empty subject yields one empty
            // part.
            yield return part.ToString();
        }

        // exe 自身及每级父目录的 Owner 必须为 SYSTEM/Admins/TrustedInstaller，
        // 且可写的 Allow ACE 只许这些身份持有；自身与父目录按更宽的写权集检查。
        public static bool AdminOnly(string path)
        {
            // Any exception, such as an ACL that cannot be read, makes the result false.
            try
            {
                if(string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return false;
                // 每级父 Owner 均须受信；自身与父目录再加收紧写面。
                int depth = 0;
                // Example: for C:\A\B\x.exe, x.exe and B are checked with the Writes mask, then A
                // and C:\ with the Replace mask; the loop stops when GetDirectoryName returns null
                // above the root.
                for(string p=path;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p),depth++)
                    if(!Guarded(p,depth < 2)) return false;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Checks one level of the chain: the entry is not a reparse point, its owner is a trusted
        /// SID, and no Allow rule grants any right in the mask to an untrusted SID.
        /// </summary>
        private static bool Guarded(string p,bool strict)
        {
            // 链上任一级是 junction/symlink 就整条不可信。
            if((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return false;
            FileSystemSecurity security = Directory.Exists(p)
                ? Directory.GetAccessControl(p) : (FileSystemSecurity)File.GetAccessControl(p);
            var owner = security.GetOwner(typeof(SecurityIdentifier));
            // Owners are compared as SID strings, so the owner must be exactly one of the listed
            // identities.
            if(owner == null || !TrustedOwners.Contains(owner.Value)) return false;
            var writeMask = strict ? Writes : Replace;
            // Explicit and inherited rules are both read.
            foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            {
                // Inherit-only rules do not apply to this object itself, and Deny rules grant
                // nothing, so neither kind can fail the check.
                if((rule.PropagationFlags&PropagationFlags.InheritOnly) != 0 ||
                    rule.AccessControlType != AccessControlType.Allow) continue;
                if((rule.FileSystemRights&writeMask) != 0 && !TrustedOwners.Contains(rule.IdentityReference.Value)) return false;
            }
            return true;
        }

        // 所在目录或上级目录带浏览器内核（Chromium/CEF/Electron/WebView2）的痕迹。
        private static bool Kernel(string path,Func<string,bool> exists)
        {
            // Example: for C:\Apps\Tool\bin\t.exe the marks are probed under C:\Apps\Tool\bin and
            // under C:\Apps\Tool.
            string dir = Path.GetDirectoryName(path);
            var within = new List<string>{dir};
            string parent = Path.GetDirectoryName(dir);
            // An exe directly in a drive root has no parent folder to probe.
            if(parent != null) within.Add(parent);
            return within.Any(d => KernelMarks.Any(m => exists(Path.Combine(d,m))));
        }

        private static bool Under(string path,string dir)
        {
            // The trailing separator is trimmed and then added back, so dir works with or without
            // it. C:\Program Files (x86)\a.exe is not under C:\Program Files, and a path equal to
            // dir is not under it.
            return !string.IsNullOrEmpty(dir) && path.StartsWith(dir.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
        }

        // 模式不带 * 则整名匹配，带 * 时比较前后两段。
        private static bool Like(string file,string pattern)
        {
            // Only the first * acts as a wildcard; any later one is matched literally.
            int star = pattern.IndexOf('*');
            if(star < 0) return string.Equals(file,pattern,StringComparison.OrdinalIgnoreCase);
            string head = pattern.Substring(0,star), tail = pattern.Substring(star+1);
            // The length check stops head and tail from overlapping: pattern ab*ba does not match
            // aba, even though aba starts with ab and ends with ba.
            return file.Length >= head.Length+tail.Length && file.StartsWith(head,StringComparison.OrdinalIgnoreCase) &&
                file.EndsWith(tail,StringComparison.OrdinalIgnoreCase);
        }

        // UninstallString 主力，Roots 下的 Dirs 兜底。
        public static List<Found> Installed(IEnumerable<Tuple<string,string>> entries = null,string[] roots = null,Func<string,string[]> files = null)
        {
            // Each parameter left null defaults to live data: the uninstall entries, the live
            // roots, and a recursive .exe search.
            entries = entries ?? BrowserEngine.HklmUninstallEntries();
            roots = roots ?? DirectProbe.Live().Roots;
            // A missing or unreadable folder yields no files instead of an exception.
            files = files ?? (d => { try { return Directory.Exists(d) ? Directory.GetFiles(d,"*.exe",SearchOption.AllDirectories) : new string[0]; } catch { return new string[0]; } });
            var named = entries.ToList(); var results = new List<Found>();
            foreach(var app in Catalog)
            {
                var paths = new List<string>();
                // An entry qualifies when its first item contains one of the app's Uninstall
                // names, case-sensitively, and its second item is non-blank; that second item is
                // then used as a folder.
                foreach(var e in named) if(e.Item1 != null && app.Uninstall.Any(k => e.Item1.IndexOf(k,StringComparison.Ordinal) >= 0) && !string.IsNullOrWhiteSpace(e.Item2))
                {
                    // Spaces, quotes and a trailing backslash are stripped; values that are
                    // unrooted or throw are dropped.
                    string path = e.Item2.Trim().Trim('"').TrimEnd('\\'); try { if(Path.IsPathRooted(path)) paths.Add(path); } catch {}
                }
                // Fallback folders are added after the uninstall paths, so an uninstall path that
                // holds executables is tried first.
                foreach(string r in roots) foreach(string d in app.Dirs) paths.Add(Path.Combine(r,d));
                // Paths that differ only in case are probed once.
                foreach(string d in paths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string[] dir = files(d); if(dir.Length == 0) continue;
                    // The break keeps at most one Found per app: the first folder with any .exe,
                    // even when that folder has no matching service files.
                    results.Add(new Found{ App=app, Dir=d, Services=dir.Where(x => app.Services.Any(s => Like(Path.GetFileName(x),s))).ToArray() }); break;
                }
            }
            // Apps whose candidate folders all came up empty are absent from the list.
            return results;
        }

        // 找到的服务 exe 中通过 Check 且发布者对得上名单的。
        public static string[] Verified(Found found,DirectProbe probe)
        {
            if(found==null || found.Services==null) return new string[0]; probe=probe ?? DirectProbe.Live();
            return found.Services.Where(s =>
            {
                // Check gets no existing collection, so Max never applies here; requiring Ok also
                // requires a signer.
                if(Check(s,probe,null) != Ok) return false;
                string signer = null;
                try { if(probe.Signer != null) signer = probe.Signer(s); } catch {}
                // The file must also pass the vendor pairing that exempts it from the kernel gate.
                return ListedService(Path.GetFileName(s),signer);
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // 本机的固定磁盘根目录（C:\ D:\ ...），设备路径要在这些盘上找。
        public static List<string> UsableDrives()
        {
            // A drive whose properties throw is skipped; only fixed, ready drives are returned, as
            // root paths such as C:\.
            return DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } })
                .Select(d => d.RootDirectory.FullName).ToList();
        }

        // \Device\HarddiskVolumeN\... 换成它所在盘上的路径；本来就是盘符路径的原样返回；哪个盘上都没有返回 null。
        public static string InferRoot(string path, List<string> drives)
        {
            // Null, empty and drive-letter paths are returned unchanged.
            if(string.IsNullOrEmpty(path) || !path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return path;
            // Example: \Device\HarddiskVolume3\Program Files\X\x.exe splits into an empty part,
            // Device, HarddiskVolume3 and Program Files\X\x.exe; the last part is joined to each
            // drive in turn.
            string[] parts = path.Split(new[] { '\\' }, 4);
            // A device path with nothing after the volume name cannot be mapped.
            if(parts.Length < 4) return null;
            // The first drive where the joined file exists wins; a null drive list yields null.
            return (drives ?? new List<string>()).Select(d => Path.Combine(d, parts[3])).FirstOrDefault(File.Exists);
        }

        // 签名验证通过时返回证书 subject，否则 null。
        public static string Signer(string path)
        {
            // Any exception yields null.
            try
            {
                // CreateFromSignedFile 不校验信任，先过 WinVerifyTrust。
                if(!Trusted(path)) return null;
                // This subject string is what Company later parses for O or CN.
                return X509Certificate.CreateFromSignedFile(path).Subject;
            }
            catch { return null; }
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2，验证通过为 true。
        private static bool Trusted(string path)
        {
            // Both structures are placed in unmanaged memory for the native calls and released in
            // finally.
            IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile))),
                data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustData)));
            // DestroyStructure frees the marshaled path string; TrustData holds only integers and
            // pointers, so freeing its block is enough.
            try
            {
                Marshal.StructureToPtr(new TrustFile{ pcwszFilePath = path },file,false);
                var trust = new TrustData{ pFile = file, dwStateAction = 1 }; // WTD_STATEACTION_VERIFY
                Marshal.StructureToPtr(trust,data,false);
                // The status of this verify call is the result.
                int status = WinVerifyTrust(IntPtr.Zero,GenericVerifyV2,data);
                // The structure is read back because the verify call stores a state handle in
                // hWVTStateData, and the close call needs that handle to release it.
                trust = (TrustData)Marshal.PtrToStructure(data,typeof(TrustData)); trust.dwStateAction = 2; // CLOSE
                Marshal.StructureToPtr(trust,data,false); WinVerifyTrust(IntPtr.Zero,GenericVerifyV2,data);
                // Only a zero status from the verify call counts; the close call's return value is
                // ignored.
                return status == 0;
            }
            finally { Marshal.DestroyStructure(file,typeof(TrustFile)); Marshal.FreeHGlobal(file); Marshal.FreeHGlobal(data); }
        }
    }
}
