/*
 * Extracts a zip resource embedded in the running assembly into a folder named after its content,
 * under a chosen package folder, then optionally starts the extracted executable. Main asks for
 * the package folder with a dialog, Run uses a fixed subfolder beside the executable, and both
 * hand off to RunAt. RunAt hashes the payload to name both the extraction folder and a
 * session-local mutex, so two launchers with the same payload cannot extract at once. After the
 * first complete extraction, a marker file switches later runs from writing files to comparing
 * each installed file's hash with the archive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
static class PortableBootstrap {
    /// <summary>
    /// Walks from the full path up through each parent to the root and throws if any existing
    /// element is a reparse point, such as a symbolic link or junction. Elements that do not exist
    /// yet are skipped, so it can run before CreateDirectory.
    /// </summary>
    static void NoLinks(string path) {
        for (string p=Path.GetFullPath(path); !string.IsNullOrEmpty(p); p=Path.GetDirectoryName(p))
            if ((Directory.Exists(p)||File.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Package folders cannot traverse links or junctions.");
    }
    [STAThread]
    static int Main() {
        Application.EnableVisualStyles();
        using(FolderBrowserDialog d=new FolderBrowserDialog()){
            d.Description="Choose where to install Cosmic Recomp. Game files, saves and logs will be stored in this folder. Select your existing CosmicRecomp folder to update.";
            d.ShowNewFolderButton=true;
            d.SelectedPath=AppDomain.CurrentDomain.BaseDirectory;
            if(d.ShowDialog()!=DialogResult.OK) return 0;
            return RunAt(d.SelectedPath,true,true);
        }
    }
    internal static int Run(bool showErrors,bool launch) {
        return RunAt(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"CosmicRecomp"),showErrors,launch);
    }
    internal static int RunAt(string selectedFolder,bool showErrors,bool launch) {
        string package=Path.GetFullPath(selectedFolder);
        string logs=Path.Combine(package,"logs");
        Mutex once=null; bool owns=false;
        try{
            NoLinks(package);
            Directory.CreateDirectory(logs);
            // Points TEMP and TMP for this process, and any process it starts, at the package's
            // temp folder.
            string tempDir=Path.Combine(package,"temp"); Directory.CreateDirectory(tempDir); Environment.SetEnvironmentVariable("TEMP",tempDir); Environment.SetEnvironmentVariable("TMP",tempDir);
            byte[] payload;
            Assembly a=Assembly.GetExecutingAssembly();
            using(Stream r=a.GetManifestResourceStream("CosmicPayload.zip")){ if(r==null) throw new IOException("The embedded package is missing."); using(MemoryStream ms=new MemoryStream()){r.CopyTo(ms);payload=ms.ToArray();} }
            string id;
            // Builds the id as the lowercase hex SHA-256 of the payload, 64 characters long. A
            // changed payload gets a new id, so it extracts into a fresh app subfolder instead of
            // over the old one.
            using(SHA256 sha=SHA256.Create()) id=BitConverter.ToString(sha.ComputeHash(payload)).Replace("-","").ToLowerInvariant();
            once=new Mutex(false,"Local\\CosmicRecompSetup-"+id);
            // WaitOne(0) returns at once. An abandoned mutex means a previous holder exited
            // without releasing it; ownership then passes to this thread, so it counts as owned.
            try{owns=once.WaitOne(0);}catch(AbandonedMutexException){owns=true;}
            if(!owns) throw new IOException("This package is already being prepared. Wait for the other launcher.");
            string dest=Path.Combine(package,"app",id);
            string ready=Path.Combine(dest,"package-ready.txt");
            NoLinks(dest); Directory.CreateDirectory(dest);
            using(MemoryStream ms=new MemoryStream(payload))
            using(ZipArchive z=new ZipArchive(ms,ZipArchiveMode.Read)) {
                string root=Path.GetFullPath(dest)+Path.DirectorySeparatorChar;
                foreach(ZipArchiveEntry e in z.Entries){
                    string name=e.FullName.Replace('/' ,Path.DirectorySeparatorChar);
                    // Rejects entries with a colon, such as a drive letter or stream name, and
                    // rooted entries. The next check catches ".." segments that resolve outside
                    // dest. The trailing separator in root stops a sibling folder such as "abc2"
                    // from matching "abc".
                    if(name.IndexOf(':')>=0 || Path.IsPathRooted(name)) throw new IOException("Invalid package entry.");
                    string full=Path.GetFullPath(Path.Combine(dest,name));
                    if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new IOException("Entry outside package folder.");
                    NoLinks(full);
                    if(string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(full);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(full));
                        // Once the marker exists, each file entry must match its installed copy by
                        // hash. A missing installed file throws from OpenRead, and a differing one
                        // throws with the entry's name.
                        if(File.Exists(ready)) {
                            using(Stream input=e.Open()) using(FileStream installed=File.OpenRead(full))
                            using(SHA256 sha=SHA256.Create()) if(Convert.ToBase64String(sha.ComputeHash(input))!=Convert.ToBase64String(sha.ComputeHash(installed))) throw new IOException("Installed package was modified: "+e.FullName);
                            continue;
                        }
                        using(Stream input=e.Open()) using(FileStream output=new FileStream(full,FileMode.Create,FileAccess.Write,FileShare.None)) input.CopyTo(output);
                    }
                }
            }
            string game=Path.Combine(package,"game-data"); NoLinks(game); Directory.CreateDirectory(game);
            // The ready marker is written last, so an interrupted extraction leaves no marker and
            // the next run rewrites every file.
            File.WriteAllText(Path.Combine(dest,"installation-path.txt"),game,new UTF8Encoding(false)); File.WriteAllText(ready,id,new UTF8Encoding(false));
            File.AppendAllText(Path.Combine(logs,"setup.log"),DateTime.UtcNow.ToString("o")+" Package verified: "+id+Environment.NewLine);
            if(launch){ProcessStartInfo psi=new ProcessStartInfo(Path.Combine(dest,"CosmicRecomp.exe"),"--launcher");psi.UseShellExecute=false;psi.WorkingDirectory=dest;Process.Start(psi);}
            return 0;
        } catch(Exception ex) {
            // Failures while logging are swallowed, so the original error still reaches the
            // message box and return code 1.
            try{ NoLinks(logs); Directory.CreateDirectory(logs); File.AppendAllText(Path.Combine(logs,"setup.log"),ex+Environment.NewLine);}catch{}
            if(showErrors) MessageBox.Show(ex.Message+Environment.NewLine+"Diagnostics: "+Path.Combine(logs,"setup.log"),"Cosmic Recomp",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        } finally {
            // Releases only when owned, because calling ReleaseMutex on a mutex this thread does
            // not own throws.
            if(owns) once.ReleaseMutex();
            if(once!=null) once.Dispose();
        }
    }
}
