/*
 * Hosts an ActiveX control from an OCX file in a small Windows Forms window and drives it through
 * a line protocol on standard input and output. Main parses the command-line options into Opt,
 * reads the control's CLSID from the OCX type library, wraps the control in an AxHost subclass
 * and, once the form is shown, can embed the window in a foreign parent window and make its
 * background colour transparent. A background thread then reads commands and hands each one to the
 * UI thread with BeginInvoke. Replies go to standard output, and errors there start with FEHLER|.
 * QUIT or the end of input ends the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;

internal static class OcxPreview
{
    /// <summary>
    /// Filled once by the argument loop in Main and then only read through O and F, except that
    /// Main also adds the default for dist.
    /// </summary>
    static readonly Dictionary<string, string> Opt = new Dictionary<string, string>();

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    static extern int LoadTypeLibEx(string file, int regkind, out IntPtr lib);

    static string O(string k, string d) { string v; return Opt.TryGetValue(k, out v) ? v : d; }
    /// <summary>
    /// Parses with the invariant culture on both sides, so "0.6" reads the same on any locale; the
    /// default is formatted and parsed back again.
    /// </summary>
    static float F(string k, float d) { return float.Parse(O(k, d.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.CultureInfo.InvariantCulture); }

    // CLSID des Steuerelements aus der OCX lesen (nicht hartcodiert)
    static string ClsidAusOcx(string ocx)
    {
        IntPtr lib;
        // A negative HRESULT means failure and is turned into an exception, which Main reports and
        // answers with exit code 2.
        int hr = LoadTypeLibEx(ocx, 2 /*REGKIND_NONE*/, out lib);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        var tl = (System.Runtime.InteropServices.ComTypes.ITypeLib)Marshal.GetTypedObjectForIUnknown(lib, typeof(System.Runtime.InteropServices.ComTypes.ITypeLib));
        // The wrapper holds its own reference, so the one LoadTypeLibEx handed out is released here.
        Marshal.Release(lib);
        // Returns the GUID of the first coclass in type-library order, in upper case and in
        // braces, which is the string form the AxHost constructor takes; if no coclass is found,
        // it throws.
        for (int i = 0; i < tl.GetTypeInfoCount(); i++)
        {
            System.Runtime.InteropServices.ComTypes.ITypeInfo ti;
            tl.GetTypeInfo(i, out ti);
            IntPtr ta;
            ti.GetTypeAttr(out ta);
            var a = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(ta, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
            Guid g = a.guid;
            bool cls = a.typekind == System.Runtime.InteropServices.ComTypes.TYPEKIND.TKIND_COCLASS;
            // The GUID and kind are copied out before the attribute block is released, because the
            // pointer is no longer valid after the release.
            ti.ReleaseTypeAttr(ta);
            if (cls) return "{" + g.ToString().ToUpper() + "}";
        }
        throw new InvalidOperationException("Keine Steuerelement-Klasse in " + ocx);
    }

    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr h, int x, int y, int w, int hh, bool repaint);

    /// <summary>
    /// Put and Call use late binding, looking up members by name on the live control object. Errors
    /// raised inside the control usually arrive wrapped, which is why the callers report the inner
    /// exception when there is one.
    /// </summary>
    class OcxControl : AxHost
    {
        public OcxControl(string clsid) : base(clsid) { }
        private object Ocx { get { return GetOcx(); } }
        public void Put(string n, object v) { Ocx.GetType().InvokeMember(n, BindingFlags.SetProperty, null, Ocx, new[] { v }); }
        public void Call(string n, params object[] a) { Ocx.GetType().InvokeMember(n, BindingFlags.InvokeMethod, null, Ocx, a); }
    }

    /// <summary>
    /// Holds the path of the pending LOAD. The reader thread writes it and the UI thread takes it,
    /// so several LOADs sent in quick succession collapse into the last one.
    /// </summary>
    static string wartet;

    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);

    [STAThread]
    static int Main(string[] a)
    {
        // "--name value" stores value, and a name followed by another --option or by nothing
        // stores "1". For example, "--key --parent 123" gives key=1 and parent=123, and a repeated
        // name keeps its last value.
        for (int i = 0; i < a.Length; i++)
            if (a[i].StartsWith("--"))
            {
                string k = a[i].Substring(2), v = (i + 1 < a.Length && !a[i + 1].StartsWith("--")) ? a[++i] : "1";
                Opt[k] = v;
            }

        string dir = O("eep", "");
        // Changing the directory first makes a relative --ocx path and later LOAD paths resolve
        // against this directory.
        if (dir != "" && System.IO.Directory.Exists(dir)) System.IO.Directory.SetCurrentDirectory(dir);

        string ocx = O("ocx", "");
        if (ocx == "" || !System.IO.File.Exists(ocx))
        {
            Console.WriteLine("FEHLER|Vorschau-OCX nicht gefunden");
            return 2;
        }
        string clsid;
        try { clsid = ClsidAusOcx(ocx); }
        catch (Exception e) { Console.WriteLine("FEHLER|" + e.Message.Replace('\n', ' ')); return 2; }
        // The sizes are parsed as floats and truncated, so 480.9 becomes 480.
        int width = (int)F("w", 480), height = (int)F("h", 360);
        var bg = O("bg", "127,255,254");
        // --bg expects three decimal components, red, green and blue, separated by commas.
        var bgc = bg.Split(',');
        Color backColor = Color.FromArgb(int.Parse(bgc[0]), int.Parse(bgc[1]), int.Parse(bgc[2]));
        if (!Opt.ContainsKey("dist")) Opt["dist"] = "0.6";
        Application.EnableVisualStyles();
        var form = new Form();
        form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        form.ShowInTaskbar = false;
        form.Text = O("title", "3D");
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point((int)F("x", 60), (int)F("y", 60));
        form.ClientSize = new Size(width, height);
        // --parent is the decimal handle of the window to embed into; 0 means the form stays a
        // free-standing tool window.
        long parent = long.Parse(O("parent", "0"));
        if (parent != 0) form.FormBorderStyle = FormBorderStyle.None;
        OcxControl control;
        try
        {
            control = new OcxControl(clsid);
            control.BeginInit();
            // Fill docking makes the control follow the form's client area, so SIZE only has to
            // resize the window.
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            control.EndInit();
        }
        catch (Exception e) { Console.WriteLine("FEHLER|Steuerelement nicht startbar (nicht registriert?) " + e.Message.Replace('\n', ' ')); return 3; }
        // This work waits until Shown because it needs a real window handle. Starting the reader
        // thread here also makes sure BeginInvoke has a handle to post to.
        form.Shown += delegate
        {
            try { control.Put("BackColor", ColorTranslator.ToOle(backColor)); } catch { }
            if (parent != 0)
            {
                // Eingebettet: eigenes Fenster ohne Rahmen in das Elternfenster umhaengen
                int st = GetWindowLong(form.Handle, -16);
                // In GWL_STYLE (-16), the window gains WS_CHILD and loses WS_POPUP, so SetParent
                // turns it into a real child window, and MoveWindow then sets its position
                // relative to the parent's client area.
                st = (st | 0x40000000) & ~unchecked((int)0x80000000);
                SetWindowLong(form.Handle, -16, st);
                SetParent(form.Handle, new IntPtr(parent));
                MoveWindow(form.Handle, 0, 0, width, height, true);
            }
            if (Opt.ContainsKey("key"))
            {
                // WS_EX_LAYERED must be set in GWL_EXSTYLE (-20) before SetLayeredWindowAttributes
                // has any effect.
                int ex = GetWindowLong(form.Handle, -20);
                SetWindowLong(form.Handle, -20, ex | 0x00080000);
                // Flag 0x1 is LWA_COLORKEY: pixels in the background colour are drawn
                // transparent.
                SetLayeredWindowAttributes(form.Handle, (uint)ColorTranslator.ToWin32(backColor), 0, 0x1);
            }
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // Each message is one line whose fields are separated by |. Fields are not
                    // validated here, so a malformed line throws on this thread.
                    if (line.StartsWith("QUIT")) break;
                    if (line.StartsWith("SIZE|"))
                    {
                        var s = line.Split('|');
                        int newWidth = int.Parse(s[1]), newHeight = int.Parse(s[2]);
                        form.BeginInvoke((Action)(() => MoveWindow(form.Handle, 0, 0, newWidth, newHeight, true)));
                    }
                    else if (line.StartsWith("PUT|"))
                    {
                        var s = line.Split('|');
                        string propertyName = s[1];
                        // A leading 'i' gives an int, and any other prefix gives a short. For
                        // example, "PUT|Name|i42" sets 42 as an int and "PUT|Name|s5" sets 5 as a
                        // short.
                        object val = s[2][0] == 'i' ? (object)int.Parse(s[2].Substring(1)) : short.Parse(s[2].Substring(1));
                        form.BeginInvoke((Action)(() => { try { control.Put(propertyName, val); Console.WriteLine("PUT ok " + propertyName); } catch (Exception ex) { Console.WriteLine("FEHLER|" + propertyName + " " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message)); } }));
                    }
                    else if (line.StartsWith("CMD|"))
                    {
                        var s = line.Split('|');
                        string commandName = s[1];
                        // A leading 'f' gives a float in invariant culture, and any other prefix
                        // gives a short; for example, "CMD|Name|f0.5" passes 0.5f.
                        object val = s[2][0] == 'f' ? (object)float.Parse(s[2].Substring(1), System.Globalization.CultureInfo.InvariantCulture) : short.Parse(s[2].Substring(1));
                        form.BeginInvoke((Action)(() => { try { control.Call(commandName, val); Console.WriteLine("CMD ok " + commandName); } catch (Exception ex) { Console.WriteLine("FEHLER|" + commandName + " " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message)); } }));
                    }
                    else if (line.StartsWith("LOAD|"))
                    {
                        // Overwriting rather than queueing means that if A and then B arrive
                        // before the UI thread runs, the first invocation loads B and the second
                        // finds null and does nothing.
                        Interlocked.Exchange(ref wartet, line.Substring(5));
                        form.BeginInvoke((Action)(() =>
                        {
                            string todo = Interlocked.Exchange(ref wartet, null);
                            if (todo == null) return;
                            try
                            {
                                // Every LOAD builds a fresh control instance and sets up its
                                // colour, transform and rotation settings again before setting
                                // FileName.
                                form.Controls.Remove(control);
                                control.Dispose();
                                control = new OcxControl(clsid);
                                control.BeginInit();
                                control.Dock = DockStyle.Fill;
                                form.Controls.Add(control);
                                control.EndInit();
                                try { control.Put("BackColor", ColorTranslator.ToOle(backColor)); } catch { }
                                control.Call("EnableCustomTransform", (short)0);
                                control.Call("EnableAutoRotate", (short)1);
                                control.Put("FileName", todo);
                                // Reads dist, which is always present because Main stores 0.6
                                // unless --dist was given.
                                control.Call("SetDistanceY", F("dist", 0.6f));
                                Console.WriteLine("OK|" + todo);
                            }
                            catch (Exception ex) { Console.WriteLine("FEHLER|" + (ex.InnerException == null ? ex.Message : ex.InnerException.Message).Replace('\n', ' ')); }
                        }));
                    }
                }
                // QUIT and the end of input both end up here, and exiting ends the message loop as
                // well; IsBackground lets the process end if the form closes first.
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
        // 0 is returned only after the form closes normally; the error paths above return 2 when
        // the OCX or its type library fails and 3 when the control cannot be created.
        return 0;
    }
}
