/*
 * Converts network drive mapping lines between WinNT 'NET USE', Unix or MacOSX 'mount',
 * 'mount_smbfs' or 'net_use', and the Generic '<MOUNT> "drive" "path" "True|False"' form.
 * Conversion reads a drive, a share path and a delete flag from the source line, then writes them
 * in the target's syntax. When reverse is set, the flag is flipped, or for WinNT removal is
 * forced. Each conversion also marks the script's State, so that PrependScript, called from
 * Script.ToString, writes a net_use shell function for Unix or MacOSX targets.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BelleFen.Util.Extensions;
using BelleFen.Util.Strings;

namespace BelleFen.ScriptConversion.Parsers
{
    internal class NetworkMountParser : ParserBase
    {
        protected override bool OnIsLineMatch(Platforms platform, string lineString)
        {
            switch (platform)
            {
                case Platforms.Generic:
                    return lineString.StartsWith("<MOUNT> ", StringComparison.OrdinalIgnoreCase);
                case Platforms.Unix:
                case Platforms.MacOSX:
                    return lineString.StartsWith("mount ", StringComparison.OrdinalIgnoreCase) ||
                           lineString.StartsWith("net_use ", StringComparison.OrdinalIgnoreCase) ||
                           lineString.StartsWith("mount_smbfs ", StringComparison.OrdinalIgnoreCase);
                case Platforms.WinNT:
                    return lineString.StartsWith("NET USE ", StringComparison.OrdinalIgnoreCase);
            }

            throw new NotImplementedException();
        }

        protected override string OnConvertToPlatform(Script script, Platforms platformFrom, Platforms platformTo, string lineString, bool reverse)
        {
            // Script.ToString calls PrependScript before it converts any lines, so this flag only
            // affects output rendered after the conversion that set it, such as a ToString that
            // follows the constructor's conversion of a WinNT, Unix or MacOSX source.
            script.State["HasMountLine"] = true;

            string drive = string.Empty;
            string path = string.Empty;
            bool delete = false;

            switch (platformFrom)
            {
                case Platforms.Generic:
                    // This is the Generic form as written below: index 0 is '<MOUNT>', followed by
                    // the drive, the path and the delete flag, which Boolean.Parse requires to
                    // read True or False.
                    var arguments = ArgumentsParser.Split(lineString);
                    drive = arguments[1];
                    path = arguments[2];
                    delete = Boolean.Parse(arguments[3]);
                    break;
                case Platforms.WinNT:
                    arguments = ArgumentsParser.Split(lineString);
                    // For 'NET USE Z: \\server\share' the third token 'Z:' gives drive 'Z' and the
                    // fourth gives the path; in a delete line the fourth token is '/DELETE', which
                    // the Unix branch below checks for.
                    drive = arguments[2].Substring(0, 1).ToUpper();
                    path = arguments[3];
                    delete = lineString.ContainsIgnoreCase("/DELETE");
                    break;
                case Platforms.Unix:
                case Platforms.MacOSX:
                    arguments = ArgumentsParser.Split(lineString);
                    // net_use "drive" "path" True|False, as written below; mount and mount_smbfs end
                    // with the share and the mount point, whose last folder is the drive.
                    var isNetUse = arguments[0].Equals("net_use", StringComparison.OrdinalIgnoreCase);
                    drive = isNetUse ? arguments[1] : Path.GetFileName(arguments[arguments.Length - 1].TrimEnd('/'));
                    // For 'mount_smbfs //server/share /Volumes/Z' this gives drive 'Z' and path
                    // '\\server\share'.
                    path = (isNetUse ? arguments[2] : arguments[arguments.Length - 2]).Replace("/", "\\");
                    delete = isNetUse && Boolean.Parse(arguments[3]);
                    break;
                default:
                    throw new NotImplementedException();
            }

            switch (platformTo)
            {
                case Platforms.Generic:
                    // reverse turns a mapping into a removal and a removal into a mapping, so the
                    // same script can undo itself.
                    if (reverse)
                        delete = !delete;
                    return String.Format("<MOUNT> \"{0}\" \"{1}\" \"{2}\"", drive, path, delete);
                case Platforms.Unix:
                case Platforms.MacOSX:
                    if (reverse)
                        delete = !delete;
                    // A WinNT delete line carries '/DELETE' as its path, so only the drive is
                    // kept, inside a comment, e.g. '# mount_deleteOnly: Z'.
                    if (String.Equals(path, "/delete", StringComparison.OrdinalIgnoreCase))
                        return String.Format("# mount_deleteOnly: {0}", drive);
                    // A one-letter drive is replaced by a folder name built from the share path:
                    // for '\\server\share' the first segment is 'server' and the last is 'share',
                    // giving 'share on server'.
                    if (drive.Length == 1)
                    {
                        var serverPath = Regex.Match(path, @"[^\\]+").Value;
                        var sharePath = Regex.Match(path, @"([^\\]+)$").Value;
                        drive = String.Format("{0} on {1}", sharePath, serverPath);
                    }
                    path = path.Replace("\\", "/");
                    // Credentials are added only when State holds both keys; each value is cast to
                    // string, so a non-string value throws InvalidCastException.
                    if (script.State.ContainsKey("username") && script.State.ContainsKey("password"))
                    {
                        var username = (string)script.State["username"];
                        var password = (string)script.State["password"];
                        // The user name and password are percent-encoded so they cannot break the
                        // user:password@host part of the URL or the quoted shell argument.
                        var encodedAuthentication = string.Format("{0}:{1}", EncodeCredential(username), EncodeCredential(password));
                        // String.Replace rewrites every '//', e.g. '//server/share' with user
                        // 'user' and password 'p@ss' becomes '//user:p%40ss@server/share'.
                        path = path.Replace("//", "//" + encodedAuthentication + "@");
                    }
                    // The flag prints as True or False, which the shell function compares against
                    // 'True'.
                    return String.Format("net_use \"{0}\" \"{1}\" {2}", drive, path, delete);
                case Platforms.WinNT:
                    // A drive name such as 'share on server' is cut to its first letter, 'S'.
                    if (drive.Length > 1)
                        drive = drive.Substring(0, 1).ToUpper();
                    // On WinNT, reverse always yields the removal command, whatever the delete
                    // flag was.
                    if (delete || reverse)
                        return String.Format("NET USE {0}: /DELETE /Y", drive);
                    else
                        return String.Format("NET USE {0}: \"{1}\" /PERSISTENT:NO", drive, path);
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Percent-encodes the characters that would end the user:password part of the URL or the
        /// double-quoted shell argument; the Unix net_use function decodes the same set.
        /// </summary>
        private static string EncodeCredential(string credential)
        {
            // '%' is encoded first so that the '%' signs added by later steps are not encoded
            // again, e.g. 'a%40' becomes 'a%2540', which the decoder restores because it handles
            // %25 last.
            return credential.Replace("%", "%25").Replace("@", "%40").Replace("/", "%2F").Replace("\\", "%5C").Replace(":", "%3A").Replace(";", "%3B")
                .Replace("#", "%23").Replace(" ", "%20").Replace("\"", "%22").Replace("$", "%24").Replace("`", "%60").Replace("?", "%3F");
        }

        /// <summary>
        /// The shell function is written before any lines only when a mount line was converted
        /// earlier on this same Script instance, and only for a macOS or Unix target.
        /// </summary>
        public override void PrependScript(Script script, Platforms platform, StringWriter stringWriter)
        {
            if (script.State.ContainsKey("HasMountLine") && (bool)script.State["HasMountLine"])
            {
                switch (platform)
                {
                    // The macOS function deletes the desktop link. It then either unmounts and
                    // removes /Volumes/<localPath>, or clears any old mount point, mounts the
                    // share there with smbfs and links it onto the desktop.
                    case Platforms.MacOSX:
                        {
                            // net_use parameters: localPath,remotePath,deleteMount
                            stringWriter.WriteLine(@"# net_use parameters: localPath,remotePath,deleteMount
net_use()
{
   localPath=$1
   remotePath=$2
   deleteMount=$3

   desktopPath=""$(osascript -e 'POSIX path of (path to desktop)')$localPath""
   mountPath=""/Volumes/$localPath""

   rm -f ""$desktopPath""

   if [ $deleteMount = 'True' ]; then
       echo ""Unmounting Network Path""
       umount -f ""$mountPath""
       rmdir ""$mountPath""
   else
       if [ -e ""$mountPath"" ]; then
           echo ""Cleaning Mount Point""
           umount -f ""$mountPath""
           rmdir ""$mountPath""
       fi

       echo ""Creating Mount Path""
       mkdir ""$mountPath""

       echo ""Mounting Network Path: $localPath""
       if mount -o nobrowse,automounted -t smbfs ""$remotePath"" ""$mountPath""; then
           echo ""Creating Desktop Link""
           ln -s -F ""$mountPath"" ""$desktopPath""
       elif [ -e ""$mountPath"" ]; then
           echo ""Mount Failed!!!""
           rmdir ""$mountPath""
       fi
   fi
}
");
                        }
                        break;
                    // The Unix function strips any user:password@ part to get the share and lists
                    // it anonymously when there was none; otherwise it decodes the credentials
                    // with the inverse of EncodeCredential and passes them to smbclient.
                    case Platforms.Unix:
                        {
                            // net_use parameters: localPath,remotePath,deleteMount; remotePath is
                            // //user:password@server/share once credentials are known.
                            stringWriter.WriteLine(@"# net_use parameters: localPath,remotePath,deleteMount
net_use()
{
   localPath=$1
   remotePath=$2
   deleteMount=$3
   share=${remotePath#*@}
   share=//${share#//}

   if [ $deleteMount = 'True' ]; then
       echo ""Disconnecting Network Path: $localPath""
   elif [ ""$share"" = ""$remotePath"" ]; then
       echo ""Connecting Network Path: $localPath""
       smbclient ""$share"" -N -c ls
   else
       echo ""Connecting Network Path: $localPath""
       auth=${remotePath#//}; auth=${auth%%@*}
       decode='s/%40/@/g; s/%2F/\//g; s/%5C/\\/g; s/%3A/:/g; s/%3B/;/g; s/%23/#/g; s/%20/ /g; s/%22/""/g; s/%24/$/g; s/%60/`/g; s/%3F/?/g; s/%25/%/g'
       user=$(printf '%s' ""${auth%%:*}"" | sed ""$decode"")
       password=$(printf '%s' ""${auth#*:}"" | sed ""$decode"")
       smbclient ""$share"" -U ""$user%$password"" -c ls
   fi
}
");
                        }
                        break;
                    default:
                        return;
                }
            }
        }
    }
}
