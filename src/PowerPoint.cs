using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Solneno;

static class PowerPoint
    {
      /* Finds PowerPoint's running slideshow over COM, reads its slides, and checks which window
         holds the keyboard while the show runs. */
      private const int msoTrue                    = -1;
      private const int msoGroup                   = 6;
      private const int msoTable                   = 19;
      private const int msoLinkedPicture           = 11;
      private const int msoPicture                 = 13;
      private const int msoPlaceholder             = 14;
      private const int ppPlaceholderTitle         = 1;
      private const int ppPlaceholderCenterTitle   = 3;
      private const int ppPlaceholderVerticalTitle = 5;
      private const int ppShapeFormatPNG           = 2;

      [DllImport("user32.dll" )] private static extern IntPtr GetForegroundWindow ();
      [DllImport("user32.dll" )] private static extern bool   SetForegroundWindow (IntPtr hwnd);
      [StructLayout (LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
      [StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct GUITHREADINFO { public int cbSize, flags; public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }
      [DllImport("user32.dll")] private static extern bool   GetGUIThreadInfo (uint thread, ref GUITHREADINFO info);
      [DllImport("user32.dll")] private static extern uint   GetWindowThreadProcessId (IntPtr hwnd, out uint pid);
      [DllImport("user32.dll")] private static extern bool   AttachThreadInput (uint from, uint to, bool attach);
      [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId ();
      [DllImport("user32.dll")] private static extern IntPtr SetFocus (IntPtr hwnd);
      [DllImport("user32.dll")] private static extern IntPtr SetActiveWindow (IntPtr hwnd);
      [DllImport("user32.dll")] private static extern IntPtr GetAncestor (IntPtr hwnd, uint flags);
      [DllImport("user32.dll")] private static extern bool   IsWindowVisible (IntPtr hwnd);
      [DllImport("user32.dll" , CharSet = CharSet.Unicode)] private static extern int    GetClassName (IntPtr hwnd, StringBuilder name, int max);
      [DllImport("user32.dll" , CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow (string cls, string? title);
      [DllImport("ole32.dll"  , CharSet = CharSet.Unicode)] private static extern int    CLSIDFromProgID (string progId, out Guid clsid);
      [DllImport("oleaut32.dll")] private static extern int GetActiveObject (ref Guid clsid, IntPtr reserved, [MarshalAs (UnmanagedType.IUnknown )] out object unknown);

      /* Whether a process is PowerPoint, remembered by process id so each process is looked up once. */
      private static readonly Dictionary<uint , bool> isPowerPoint = new Dictionary<uint , bool> ();

      /* The window that is in the foreground. */
      public static IntPtr Foreground ()
         {
           return GetForegroundWindow ();
         }


      /* The window the slideshow is drawn into: the one PowerPoint reports for its first show window,
         else a show window that is in front, else any window of the show's class. Zero when no
         show window is found. */
      public static IntPtr ShowWindow (dynamic? running)
         {
           try
              {
                if ((int) running!.SlideShowWindows.Count > 0)
                   {
                     // HWND is converted to a 64-bit value so that a handle fits whatever number
                     // type COM returns for it.
                     long hwnd = Convert.ToInt64 (running.SlideShowWindows.Item (1).HWND);

                     if (hwnd != 0)
                        {
                          return new IntPtr (hwnd);
                        }
                   }
              }
           catch { } /* no running program, or one that is closing */

           var fg = GetForegroundWindow ();

           // screenClass is the window class checked for show windows; the one in front is
           // preferred over any other window of that class.
           if (fg != IntPtr.Zero && ClassOf (fg) == "screenClass")
              {
                return fg;
              }

           return FindWindow ("screenClass" , null);
         }


      private static string ClassOf (IntPtr h)
         {
           var b = new StringBuilder (128);
           GetClassName (h , b , b.Capacity);
           return b.ToString ();
         }


      /* Returns false when no process with that id is running */
      private static bool IsPowerPoint (uint pid)
         {
           // Process id 0 is what Keys passes when there is no window in front.
           if (pid == 0) return false;

           if (isPowerPoint.TryGetValue (pid , out var known))
              {
                return known;
              }

           var found = false;

           try
              {
                found = System.Diagnostics.Process.GetProcessById ((int) pid).ProcessName.Equals ("POWERPNT" , StringComparison.OrdinalIgnoreCase);
              }
           catch
              {
                /* the process is gone */
              }

           // The answer is stored even when the process could not be found, so a reused process id
           // keeps its first answer.
           return isPowerPoint[pid] = found;
         }


      /* Which windows hold the keys right now, and whether PowerPoint owns the one in front. */
      public static KeyState Keys (IntPtr show)
         {
           var fg = GetForegroundWindow ();
           uint pid = 0;
           // Thread 0 means no window in front, and GetGUIThreadInfo is not called then.
           var t = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId (fg , out pid);
           // cbSize has to be set to the struct's size before GetGUIThreadInfo will fill it in.
           var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO> () };
           var got = t != 0 && GetGUIThreadInfo (t , ref info);

           return new KeyState (fg ,
                                got ? info.hwndActive : IntPtr.Zero ,
                                got ? info.hwndFocus  : IntPtr.Zero ,
                                IsPowerPoint (pid));
         }


      public sealed record KeyState (IntPtr Foreground , IntPtr Active , IntPtr Focus, bool PowerPointInFront);


      /* PowerPoint is in front, but the keyboard is not in a visible window under the one in front. */
      public static bool KeysLost (KeyState k)
         {
           // Only applies while PowerPoint is in front; for any other program the keys are never
           // called lost. They are lost when nothing has focus, the focused window is hidden, no
           // window is active, or the focused window's root window is not the one in front.
           return k.PowerPointInFront
                  && (k.Focus == IntPtr.Zero
                      || !IsWindowVisible (k.Focus)
                      || k.Active == IntPtr.Zero
                      || GetAncestor (k.Focus , 2) != k.Foreground);
         }


      private static string Name (IntPtr h)
         {
           if (h == IntPtr.Zero) return "none";
           var b = new StringBuilder (128);
           GetClassName (h , b , b.Capacity);
           return b + (IsWindowVisible (h) ? "" : " (hidden)");
         }


      public static string Describe (KeyState k , IntPtr show = default)
         {
           return $"in front {Name (k.Foreground)}, active {Name (k.Active)}, keyboard {Name (k.Focus)}, "
                + $"PowerPoint in front: {(k.PowerPointInFront ? "yes" : "no")}"
                + (show == IntPtr.Zero ? ", no show window found" : show == k.Foreground ? ", show window is the one in front" : $", show window {Name (show)}");
         }


      /* Give the keyboard to the target window, or to the show window when the target is gone.
         Input is attached to the target's thread for the calls and detached again afterwards.
         True when the keys are no longer lost. */
      public static bool GiveKeysBack (dynamic? running , IntPtr show , IntPtr target)
         {
           if (target == IntPtr.Zero || !IsWindowVisible (target))
              {
                /* the target is gone */
                target = show;
              }

           if (target == IntPtr.Zero) return false;

           if (target == show)
              {
                try
                   {
                     // Asking PowerPoint to activate its show lets the show window come forward by
                     // PowerPoint's own means before focus is set.
                     running!.SlideShowWindows.Item (1).Activate ();
                   }
                catch
                   {
                     /* no show to activate */
                   }
              }

           uint pid;
           var who = GetWindowThreadProcessId (target , out pid);
           var me  = GetCurrentThreadId ();
           // SetActiveWindow and SetFocus only act on windows of the caller's own input queue, so
           // input is attached to the target's thread first; no attach happens when that thread is
           // this one.
           var joined = who != me && AttachThreadInput (me , who , true);

           try
              {
                /* activate the top-level window first, then focus the target */
                SetActiveWindow (GetAncestor (target , 2));
                SetFocus (target);
              }
           finally
              {
                // Detaching only when the attach worked leaves the two threads' input separate
                // again even if a call in between throws.
                if (joined) AttachThreadInput (me , who , false);
              }

           // Success is checked afresh from the keyboard state, not taken from the return values
           // of the calls.
           return !KeysLost (Keys (show));
         }


      /* Bring back the window that was in front; when Windows refuses, activate the show window
         instead. False when there was nothing to do. */
      public static bool PutBack (dynamic? running , IntPtr before)
         {
           // Nothing to do when no window was saved or that window is already in front.
           if (before == IntPtr.Zero || GetForegroundWindow () == before) return false;

           SetForegroundWindow (before);

           // Windows may refuse to change the foreground, so the result is checked and the show
           // window is activated in its place.
           if (GetForegroundWindow () != before)
              {
                try
                   {
                     if ((int) running!.SlideShowWindows.Count > 0)
                        {
                          var show = running.SlideShowWindows.Item (1);
                          show.Activate ();
                        }
                   }
                catch { }
              }

           return true;
         }


      /* The running PowerPoint, or null when there is none. */
      public static object? Running ()
         {
           // A nonzero HRESULT means the ProgID is not registered.
           if (CLSIDFromProgID ("PowerPoint.Application" , out var clsid) != 0) return null;
           return GetActiveObject (ref clsid , IntPtr.Zero , out var unknown) == 0 ? unknown : null;
         }


      public static Show? Playing (dynamic? running , out dynamic? presentation , out dynamic? slide)
         {
           presentation = null;
           slide = null;
           // No show window means no show, and both out values stay null.
           if ((int) running!.SlideShowWindows.Count == 0) return null;

           /* the first show window gives the current slide and its presentation */
           var window = running.SlideShowWindows.Item (1);
           slide = window.View.Slide;
           presentation = window.Presentation;

           // SlideIndex is 1-based and the Show takes a 0-based position, so slide 1 becomes 0.
           return new Show ((string) presentation.Name , (int) slide.SlideIndex - 1 , "powerpoint");
         }


      /* The text of a slide with its titles first, the speaker notes, whether the slide is hidden,
         and the alternative text of shapes that have no text of their own. */
      public static Slide Read (dynamic slide)
         {
           var body    = new List<string> ();
           var figures = new List<string> ();

           var shapes = slide.Shapes;

           var count = (int) shapes.Count;

           var titles  = new List<string> ();

           for (int i = 1; i <= count; i++)
              { dynamic shape = shapes.Item (i);

                var isTitle = false;

                try
                   {
                     // Only placeholders are asked for PlaceholderFormat; other shapes get 0,
                     // which matches no title type.
                     var placeholder = (int) shape.Type != msoPlaceholder
                                     ? 0
                                     : (int) shape.PlaceholderFormat.Type;

                     isTitle = placeholder == ppPlaceholderTitle
                            || placeholder == ppPlaceholderCenterTitle
                            || placeholder == ppPlaceholderVerticalTitle;
                   }
                catch
                   { }

                ReadShape (shape , isTitle ? titles : body , figures);
              }

           // Titles come first in the text whatever their order among the shapes, with the other
           // shapes after them in their own order.
           body.InsertRange (0 , titles);

           /* the speaker notes are in the second placeholder of the notes page */
           var notes = "";

           try
              {
                // Notes pages that lack a second placeholder throw, and the notes stay empty.
                dynamic page = slide.NotesPage.Shapes.Placeholders.Item (2);

                if ((int) page.HasTextFrame == msoTrue)
                   notes = (string) page.TextFrame.TextRange.Text;
              }
           catch
              {
              }

           var hidden = false;

           try
              {
                // Hidden is compared with msoTrue (-1), so any other value reads as not hidden.
                hidden = (int) slide.SlideShowTransition.Hidden == msoTrue;
              }
           catch
              {
              }

           return new Slide (string.Join ("\n" , body) , notes , hidden , string.Join ("\n" , figures));
         }


      private static void ReadShape (dynamic shape , List<string> text , List<string> fig)
         {
           try
              {
                var type = (int) shape.Type;

                // Group members are read in turn and added to the same lists; the group's own
                // alternative text is not read.
                if (type == msoGroup)
                   {
                     var items = shape.GroupItems;
                     var count = (int) items.Count;

                     for (int i = 1; i <= count; i++)
                         {
                           dynamic child = items.Item (i);
                           ReadShape (child , text , fig);
                         }

                     return;
                   }

                var added = false;

                if ((int) shape.HasTextFrame == msoTrue &&
                    (int) shape.TextFrame.HasText == msoTrue)
                   {
                     text.Add ((string) shape.TextFrame.TextRange.Text);
                     added = true;
                   }
                else if (type == msoTable || (int) shape.HasTable == msoTrue)
                   {
                     dynamic table = shape.Table;
                     var rows    = (int) table.Rows.Count;
                     var columns = (int) table.Columns.Count;

                     for (int i = 1; i <= rows; i++)
                        {
                          var row = new List<string> ();

                          for (int j = 1; j <= columns; j++)
                             {
                               try
                                  {
                                    row.Add (((string) table.Cell (i, j).Shape.TextFrame.TextRange.Text).Trim ());
                                  }
                               catch
                                  {
                                  }
                             }

                          // Empty cells are left out and the rest are joined with two spaces; rows
                          // with no text add no line.
                          var line = string.Join ("  " , row.Where (x => x != ""));

                          if (line != "")
                             text.Add (line);
                        }

                     // A table counts as having text even when every cell is empty, so its
                     // alternative text is never used.
                     added = true;
                   }

                if (!added)
                   {
                     var alt = ((string?)shape.AlternativeText ?? "").Trim ();

                     if (alt != "")
                        fig.Add (alt.Replace ("\r" , " ").Replace ("\n" , " "));
                   }
              }
           catch
              {
              }
         }


      public static void ExportSlide (dynamic presentation , PageExport ex)
         {
           /* The slide is rendered by PowerPoint into a temporary file, which is deleted once the
              picture has been kept. */
           // ex.Next is read as the 1-based index into Slides and then moved on, so each call
           // exports the next slide; a failed export still uses up its index and the following
           // call goes on to the next slide.
           var i    = ex.Next++;
           var path = Path.Combine (Pictures.Folder , $"export-{Guid.NewGuid ():N}.jpg");

           try
              {
                Directory.CreateDirectory (Pictures.Folder);

                var slideWidth  = (double) presentation.PageSetup.SlideWidth;
                var slideHeight = (double) presentation.PageSetup.SlideHeight;
                var width  = 1280;
                // Height keeps the slide's proportions at a fixed width of 1280; a 960 by 540
                // slide gives 1280 * 540 / 960 = 720.
                var height = (int) Math.Round (width * slideHeight / slideWidth);
                dynamic slide = presentation.Slides.Item (i);
                slide.Export (path , "JPG" , width , height);

                // The picture is decoded from bytes held in memory so the file is not kept open
                // and the delete in the finally block can remove it.
                using var original = Image.FromStream (new MemoryStream (File.ReadAllBytes (path)));
                ex.Pages[i] = Pictures.Keep (Pictures.Jpeg (original , 1280 , null) , "page.image");

                var figs = new List<string> ();
                var shapes = slide.Shapes;

                // Converts the slide's units to pixels of the rendered page, so a shape's position
                // and size can be mapped onto the image for cutting.
                var scale = width / slideWidth;

                var count = (int) shapes.Count;

                for (int f = 1; f <= count; f++)
                    FindPictures (shapes.Item (f) , original , scale , figs);

                if (figs.Count > 0) ex.Figs[i] = figs;
              }
           catch (Exception x)
              {
                // Only the first failure's message is kept, while every failure is counted.
                if (ex.Failed++ == 0) ex.FirstProblem = $"slide {i}: {x.Message}";
              }
           finally
              {
                try { File.Delete (path); } catch { }
              }
         }


      /* Pictures that have no alternative text and are not decorative are kept as figures. Each is
         exported by itself; when that fails, its area is cut from the rendered page. */
      private static void FindPictures (dynamic shape , Image page , double scale , List<string> figs)
         {
           try
              {
                var type = (int) shape.Type;

                if (type == msoGroup)
                   {
                     var items = shape.GroupItems;
                     var count = (int) items.Count;

                     for (int i = 1; i <= count; i++)
                         FindPictures (items.Item (i) , page , scale , figs);

                     return;
                   }

                var picture = type == msoPicture || type == msoLinkedPicture;

                // A placeholder that holds a picture counts as a picture too; placeholders that do
                // not report a contained type are left as they are.
                if (!picture && type == msoPlaceholder)
                   try
                      {
                        picture = (int) shape.PlaceholderFormat.ContainedType == msoPicture;
                      }
                   catch
                      {
                      }

                if (picture)
                   {
                     // A picture that already has alternative text is skipped here, because Read
                     // gives that text instead of an image.
                     if (((string?)shape.AlternativeText ?? "").Trim () != "") return;

                     try
                        {
                          // Older PowerPoint versions may not have Decorative; the lookup fails
                          // there and the picture is kept.
                          if ((int) shape.Decorative == msoTrue) return;
                        }
                     catch
                        {
                        }

                     double left   = shape.Left;
                     double top    = shape.Top;
                     double width  = shape.Width;
                     double height = shape.Height;

                     // Shapes under 40 units wide or high are skipped, which keeps icons and
                     // bullets out of the figures.
                     if (width < 40 || height < 40) return;

                     // Stays null when the shape's own export fails, which is what sends the code
                     // on to cutting the area from the page.
                     byte[]? bytes = null;
                     var path = Path.Combine (Pictures.Folder , $"shape-{Guid.NewGuid ():N}.png");

                     try
                        {
                          try
                             {
                               shape.Export (path , ppShapeFormatPNG);

                               using var original = Image.FromStream (new MemoryStream (File.ReadAllBytes (path)));
                               bytes = Pictures.Jpeg (original , 1024 , null);
                             }
                          catch
                             {
                             }
                        }
                     finally
                        {
                          try { File.Delete (path); } catch { }
                        }

                     if (bytes is null)
                        {
                          // The shape's box is scaled to page pixels and clipped to the page, so a
                          // picture that runs off the slide yields only its visible part; one
                          // wholly off the page gives an empty rectangle.
                          var r = Rectangle.Intersect (new Rectangle (0 , 0 , page.Width , page.Height) , new Rectangle ((int) (left * scale) , (int) (top * scale) , (int) (width * scale) , (int) (height * scale)));

                          // A cut smaller than 16 pixels on either side is dropped as too small to
                          // be a useful figure.
                          if (r.Width < 16 || r.Height < 16) return;

                          bytes = Pictures.Jpeg (page , 1024 , r);
                        }

                     figs.Add (Pictures.Keep (bytes , "fig.image"));
                   }
              }
           catch
              {
              }
         }


      /* The text of every slide; a slide that cannot be read is kept as an empty one */
      public static List<Slide> Deck (dynamic presentation)
         {
           var deck = new List<Slide> ();

           var slides = presentation.Slides;

           var count = (int) slides.Count;

           for (int i = 1; i <= count; i++)
              {
                try
                   {
                     dynamic slide = slides.Item (i);
                     deck.Add (Read (slide));
                   }
                catch { deck.Add (new Slide ("" , "" , false , "")); }
              }

           return deck;
         }
       }
