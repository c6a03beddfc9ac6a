using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AFAgentServiceCommon.Classes;
using Entities;
using WelsaTix;
using Xunit;

namespace Security.Tests
{
    // In the collection of the other tests that open forms: their timers close or answer every
    // open form, so none may run beside this one.
    [Collection("Engine")]
    public class WelsaTixTests
    {
        private const string Password = "demo-tenant-encryption-password";
        private static readonly byte[] Docx = new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        private static readonly Dictionary<string, EncryptionExecutor> executors = new Dictionary<string, EncryptionExecutor>();

        private static string Write(string folder, string name, string password, int tenantId)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Docx);
            if (!executors.ContainsKey(password))
            {
                var kernel = new EncryptionKernel();
                kernel.Prepare(password);
                executors[password] = new EncryptionExecutor(kernel);
            }
            executors[password].EncryptFileInplace(path, new List<int>(), tenantId, false);
            return path;
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static List<string> Decrypt(string folder, string extensions, bool restore)
        {
            return Decrypt(folder, extensions, restore, false, out _);
        }

        /// <summary>
        /// Starts the program (its Main, on its own thread), fills the form for tenant 1, clicks
        /// Decrypt, with breakOff clicks Break at once, and returns the log once the run is over.
        /// enabledForSpaces tells whether Decrypt was enabled while the folder held only spaces.
        /// </summary>
        private static List<string> Decrypt(string folder, string extensions, bool restore, bool breakOff, out bool enabledForSpaces)
        {
            var program = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(MainForm).Assembly.Location));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            MainForm form = null;
            for (int i = 0; i < 1000 && form == null; i++)
            {
                Thread.Sleep(10);
                form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            }
            var button = Field<Button>(form, "decryptButton");
            var list = Field<ListBox>(form, "logListBox");
            bool spaces = false;
            form.Invoke(new MethodInvoker(() =>
            {
                Field<TextBox>(form, "folderEdit").Text = "   ";
                Field<TextBox>(form, "extensionsEdit").Text = extensions;
                Field<TextBox>(form, "tenantIdEdit").Text = "1";
                Field<TextBox>(form, "passwordEdit").Text = Password;
                Field<CheckBox>(form, "restoreCheckBox").Checked = restore;
                spaces = button.Enabled;
                Field<TextBox>(form, "folderEdit").Text = folder;
                button.PerformClick();
                if (breakOff)
                    button.PerformClick();
            }));
            enabledForSpaces = spaces;
            bool done = false;
            for (int i = 0; i < 3000 && !done; i++)
            {
                Thread.Sleep(10);
                form.Invoke(new MethodInvoker(() => done = button.Text == "Decrypt" && list.Items.Cast<string>().Any(l => l.StartsWith("Decrypted:") || l == "Decryption terminated")));
            }
            List<string> log = null;
            form.Invoke(new MethodInvoker(() =>
            {
                log = list.Items.Cast<string>().ToList();
                form.Close();
            }));
            program.Join();
            return log;
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "WelsaTix-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void FolderDecryptionDecryptsChosenExtensionsAndLeavesOtherTenantsFiles()
        {
            string folder = NewFolder();
            string docx = Write(folder, "a.docx", Password, 1);
            string xlsx = Write(folder, Path.Combine("sub", "b.xlsx"), Password, 1);
            string txt = Write(folder, "c.txt", Password, 1);
            string other = Write(folder, "d.docx", "other tenant password", 2);
            byte[] txtBefore = File.ReadAllBytes(txt), otherBefore = File.ReadAllBytes(other);

            List<string> log = Decrypt(folder, "docx, xlsx", false);

            Assert.Equal("Decrypted: 2, Errors: 1", log.Last());
            Assert.Equal(Docx, File.ReadAllBytes(docx));
            Assert.Equal(Docx, File.ReadAllBytes(xlsx));
            Assert.Equal(txtBefore, File.ReadAllBytes(txt));
            Assert.Equal(otherBefore, File.ReadAllBytes(other));
        }

        [Fact]
        public void RestoreBringsBackCutFooterFilesOfRestorableExtensions()
        {
            string folder = NewFolder();
            string docx = Write(folder, "broken.docx", Password, 1);
            string txt = Write(folder, "broken.txt", Password, 1);
            foreach (string path in new[] { docx, txt })
            {
                byte[] content = File.ReadAllBytes(path);
                File.WriteAllBytes(path, content.Take(content.Length - BitConverter.ToInt32(content, content.Length - 4)).ToArray());
            }
            byte[] txtBefore = File.ReadAllBytes(txt);

            List<string> log = Decrypt(folder, "docx, txt", true);

            Assert.Equal("Decrypted: 1, Errors: 0", log.Last());
            Assert.Equal(Docx, File.ReadAllBytes(docx));
            Assert.Equal(txtBefore, File.ReadAllBytes(txt));
        }

        [Fact]
        public void BreakEndsARunAndAFolderOfSpacesCannotStartOne()
        {
            string folder = NewFolder();
            Write(folder, "a.docx", Password, 1);
            Write(folder, Path.Combine("sub", "b.docx"), Password, 1);

            bool enabledForSpaces;
            List<string> log = Decrypt(folder, "docx", false, true, out enabledForSpaces);

            Assert.False(enabledForSpaces);
            Assert.Equal("Decryption terminated", log.Last());
        }
    }
}
