/*
 * Loads an image chosen by the user, either from disk through a file dialog or from a stored
 * character mesh through a fetch dialog. It produces three results: the bytes to store for the
 * texture, a thumbnail bitmap of the requested size, and a flag saying whether the texture has
 * alpha. GetTextureFromSource picks the source, and each source method shows its dialog, switches
 * to a wait cursor and calls a Fetch overload. When that Fetch fails, the source method shows a
 * message. Each Fetch builds a Direct3D texture in one of two ways: it scales the image with
 * System.Drawing and re-encodes it as JPEG, or it loads the image through TextureLoader and makes
 * it square. It then derives the thumbnail and alpha flag from that texture and disposes it.
 */
using System;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Stateless helper; every member is static.
    /// </summary>
    public class ImageFileFetcher
    {
        /// <summary>
        /// Upper bound in pixels for each texture side. The file overload clamps sizes from
        /// My3DUtil.GetBestTextureSize to it, and the stream overload scales oversized images to
        /// exactly this size.
        /// </summary>
        public const int maxWidth = 4096;
        public const int maxHeight = 4096;

        /// <summary>
        /// Returns only the file name, with its extension replaced by .JPG. Text after the last
        /// backslash is kept up to the last dot, so "C:\tex\wood.png" gives "wood.JPG". With no
        /// backslash, start is -1, so "wood.png" also gives "wood.JPG". The name must contain a dot
        /// after its last backslash.
        /// </summary>
        public static string ChangeFileExtension(string file)
        {
            int start = file.LastIndexOf('\\');
            return file.Substring(start + 1, file.LastIndexOf('.') - start - 1) + ".JPG";
        }

        /// <summary>
        /// Routes to the disk or store path and returns its success flag. The out values are reset
        /// first so they are defined on every path. The form's cursor is set back to the default
        /// here because both paths switch it to the wait cursor, but each restores only the main
        /// form's cursor itself.
        /// </summary>
        public static bool GetTextureFromSource(bool isFromSystem, FrontOperationForm form, bool multiSelect, BaseGraphicWindow graphicWindow,
            Device device, 
            int bitmapWidth, int bitmapHeight,  
            Color backColor,
            out byte[] bytes, 
            out Bitmap bitmap, 
            out bool hasAlpha, 
            out string skinName, 
            out string fileName)
        {
            bytes = null;
            bitmap = null;
            hasAlpha = false;
            skinName = null;
            fileName = null;

            bool result;

            if (isFromSystem)
                result = GetTextureFromSystem(form, graphicWindow, multiSelect, device, bitmapWidth, bitmapHeight, backColor,
                out bytes, out bitmap, out hasAlpha, out skinName, out fileName);
            else
                result = GetTextureFromStore(form, graphicWindow, device, bitmapWidth, bitmapHeight, backColor,
                out bytes, out bitmap, out hasAlpha, out skinName, out fileName);

            if (form != null)
                form.Cursor = System.Windows.Forms.Cursors.Default;

            return result;
        }

        /// <summary>
        /// Lets the user pick a character mesh in TextureFetchForm and loads the first texture
        /// stored for it. Cancelling the dialog returns false with no message. fileName and
        /// skinName are assigned before Fetch runs, so after a failed Fetch they can already hold
        /// values even though the result is false.
        /// </summary>
        private static bool GetTextureFromStore(FrontOperationForm form, BaseGraphicWindow graphicWindow, Device device, int bitmapWidth, int bitmapHeight, Color backColor,
            out byte[] bytes, out Bitmap bitmap, out bool hasAlpha, out string skinName, out string fileName)
        {
            bytes = null;
            bitmap = null;
            hasAlpha = false;
            skinName = null;
            fileName = null;

            TextureFetchForm fetchForm = new TextureFetchForm(graphicWindow, null, null, null);
            if (fetchForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The main form's cursor is saved so each exit after this point can put it back.
                System.Windows.Forms.Cursor tempCursor = graphicWindow.mainForm.Cursor;
                graphicWindow.mainForm.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                if (form != null)
                    form.Cursor = System.Windows.Forms.Cursors.WaitCursor;

                int selectedCharacterID = fetchForm.selectedCharacterID;
                int selectedMeshID = fetchForm.selectedMeshID;


               try
               {
                    string folderPath = AnimationStorer.GetCharacterIndividualMeshFolderPath(selectedCharacterID, selectedMeshID);        
                    System.IO.MemoryStream file;
                    ArrayList fileNames;
                    ArrayList details;
                    ArrayList textureFiles;
                    
                    AnimationStorer.CharacterSourceClerk.Read(
                        folderPath,
                        out file,
                        out fileNames,
                        out textureFiles, out details);
                    
                   // An empty list throws here, and the catch below turns that into the
                   // invalid-file message and a false result.
                   fileName = (string)fileNames[0];

                   skinName = fetchForm.selectedCharacterMeshName;
                   // A null stream is not rejected here. Fetch then throws on its Position access
                   // inside its own try and returns false, which leads to the same message.
                   System.IO.MemoryStream lastTextureBodyFile = (textureFiles != null && textureFiles.Count > 0) ? (System.IO.MemoryStream)textureFiles[0] : null;
                    if (!Fetch(lastTextureBodyFile, device, bitmapWidth, bitmapHeight, backColor,
                        out bytes, out bitmap, out hasAlpha))
                    {
                        // CanRenderAllTime is on only while the modal message box is open and is
                        // switched off afterwards. UpdateScene then redraws once the box has
                        // closed.
                        if (form != null)
                            form.CanRenderAllTime = true;
                        System.Windows.Forms.MessageBox.Show("The selected file is invalid.");
                        if (form != null)
                        {
                            form.CanRenderAllTime = false;
                            form.UpdateScene();
                        }
                        graphicWindow.mainForm.Cursor = tempCursor;
                        return false;
                    }
                    graphicWindow.mainForm.Cursor = tempCursor;
                    return true;
                }
                catch
                {
                    if (form != null)
                        form.CanRenderAllTime = true;
                    System.Windows.Forms.MessageBox.Show("The selected file is invalid.");
                    if (form != null)
                    {
                        form.CanRenderAllTime = false;
                        form.UpdateScene();
                    }
                }
                graphicWindow.mainForm.Cursor = tempCursor;
            }
            
            return false;
        }


        /// <summary>
        /// Shows the open-file dialog on the sample textures folder with the all-files filter
        /// selected, then loads the chosen path through the path-based Fetch. CanRenderAllTime is
        /// on while the dialog is open and is switched off once it closes, on both the OK and the
        /// cancel paths.
        /// </summary>
        private static bool GetTextureFromSystem(FrontOperationForm form, BaseGraphicWindow graphicWindow, bool multiSelect, Device device, int bitmapWidth, int bitmapHeight, Color backColor,
            out byte[] bytes, out Bitmap bitmap, out bool hasAlpha, out string skinName, out string fileName)
        {
            MyOpenFileDialog open = new MyOpenFileDialog(graphicWindow, form,
                true,
                 System.Windows.Forms.Application.StartupPath + "\\Media\\Sample Textures", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|tga files (*.tga)|*.tga|dds files (*.dds)|*.dds|png files (*.png)|*.png", 1, multiSelect, false);

            bytes = null;
            bitmap = null;
            hasAlpha = false;
            skinName = null;
            fileName = null;
      
            if (form != null)
                form.CanRenderAllTime = true;
            if (System.Windows.Forms.DialogResult.OK == open.ShowDialog())
            {
                System.Windows.Forms.Cursor tempCursor = graphicWindow.mainForm.Cursor;
                graphicWindow.mainForm.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                if (form != null)
                {
                    form.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                    form.CanRenderAllTime = false;
                }
                bool resized;
                if (!Fetch(open.FileName, device, bitmapWidth, bitmapHeight, backColor,
                    out bytes, out bitmap, out hasAlpha, out resized))
                {
                    if (form != null)
                        form.CanRenderAllTime = true;
                    System.Windows.Forms.MessageBox.Show("The selected file is invalid.");
                    if (form != null)
                    {
                        form.CanRenderAllTime = false;
                        form.UpdateScene();
                    }
                    graphicWindow.mainForm.Cursor = tempCursor;
                    // The 3D view is refreshed after an OK dialog on both failure and success.
                    graphicWindow.Refresh3DEvironment();
                    return false;
                }


                skinName = AnimationStorer.GetFileNameNoExtensionFromFullName(open.FileName);
                fileName = AnimationStorer.GetFileNameFromFullName(open.FileName);

                // A scaled image was re-encoded as JPEG, so the name gets a .JPG extension to
                // match the bytes; "brick.bmp" becomes "brick.JPG". skinName keeps the original
                // name without an extension.
                if (resized)
                    fileName = ChangeFileExtension(fileName);

                graphicWindow.mainForm.Cursor = tempCursor;
                graphicWindow.Refresh3DEvironment();
                return true;
            }
            if (form != null)
                form.CanRenderAllTime = false;
            return false;
        }


    

        /// <summary>
        /// Same as the full overload with checkAlphaState set to true, so the alpha check always
        /// runs.
        /// </summary>
        public static bool Fetch(string file, Device device, int bitmapWidth, int bitmapHeight, Color backColor,
            out byte[] textureFileBytes,
            out Bitmap bitmapSave,
            out bool hasAlpha,
            out bool resized)
        {
            return Fetch(file, device, bitmapWidth, bitmapHeight, backColor, true,
                out textureFileBytes,
             out bitmapSave,
             out hasAlpha,
             out resized);

        }
        /// <summary>
        /// Loads an image file into a texture and returns the bytes to store, a bitmapWidth by
        /// bitmapHeight thumbnail and, when checkAlphaState is set, whether the texture has alpha.
        /// It returns false with null outputs when no texture or bytes were produced or any step
        /// throws.
        /// </summary>
        public static bool Fetch(string file, Device device, int bitmapWidth, int bitmapHeight, Color backColor, bool checkAlphaState,
            out byte[] textureFileBytes, 
            out Bitmap bitmapSave,
            out bool hasAlpha,
            out bool resized)
        {
            resized = false;
            bitmapSave = null;
            hasAlpha = false;
            // System.Drawing takes only this system's separator
            file = file.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            try
            {
                textureFileBytes = null;

                // GDI+ decoding is tried first. Formats it cannot read leave image null and go
                // straight to the TextureLoader path.
                Bitmap image = null;
                try
                {
                    image = (Bitmap)Bitmap.FromFile(file);
                }
                catch
                {
                    image = null;
                }

                Texture t = null;
                if (image != null)
                {
                    // Each side is mapped through My3DUtil.GetBestTextureSize and then clamped to
                    // 4096.
                    int correctWidth = Math.Min(maxWidth, My3DUtil.GetBestTextureSize(image.Width));
                    int correctHeight = Math.Min(maxHeight, My3DUtil.GetBestTextureSize(image.Height));
                    // Scaling happens only when both sides differ from their targets; if just one
                    // differs, the file goes to the loader path unchanged. The scaled image is
                    // re-encoded as JPEG, and those bytes become textureFileBytes instead of the
                    // original file, which is why resized is set and callers rename to .JPG.
                    if (correctWidth != image.Width && correctHeight != image.Height)
                    {
                        resized = true;
                        Bitmap scaled = new Bitmap(image, new Size(correctWidth, correctHeight));
                        System.IO.MemoryStream stream = new System.IO.MemoryStream();
                        scaled.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        stream.Position = 0;
                        textureFileBytes = new byte[stream.Length];
                        stream.Read(textureFileBytes, 0, (int)stream.Length);
                        stream.Close();
                        t = Texture.FromBitmap(device, scaled, Usage.None, Pool.Managed);
                    }
                }
                // Loader path, taken when GDI+ could not read the file or no scaling was done.
                if (!resized)
                {
                    
                    t = TextureLoader.FromFile(device, file,
                       -1,
                       -1,
                       -1,
                       Usage.None,
                       Format.A8B8G8R8,
                       Pool.Managed,
                       Filter.Triangle | Filter.Mirror,
                       Filter.Triangle | Filter.Mirror,
                       0);

                    // A non-square level 0 is reloaded with both sides set to the larger one, so a
                    // 512 by 256 result is reloaded at 512 by 512. The first texture is disposed
                    // before the reload.
                    Surface s = t.GetSurfaceLevel(0);
                    int width = s.Description.Width;
                    int height = s.Description.Height;
                    s.Dispose();
                    if (width != height)
                    {
                        t.Dispose();
                        int max = Math.Max(width, height);
                        t = TextureLoader.FromFile(device, file,
                          max,
                          max,
                          -1,
                          Usage.None,
                          Format.A8B8G8R8,
                          Pool.Managed,
                          Filter.Triangle | Filter.Mirror,
                          Filter.Triangle | Filter.Mirror,
                          0);
                    }

                    // In this path the stored bytes are the file's own content, in whatever format
                    // it has.
                    System.IO.FileStream stream = new System.IO.FileStream(file,System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    textureFileBytes = new byte[stream.Length];
                    stream.Read(textureFileBytes, 0, (int)stream.Length);
                    stream.Close();
                }

                if (t != null && textureFileBytes != null)
                {
                    Bitmap bitmapFetch3 = null;

                    // The thumbnail is first made by scaling the file through GDI+. If that
                    // throws, bitmapSave stays null and GetThumbneilBitmapFromTexture builds the
                    // thumbnail from the texture instead.
                    try
                    {
                        Bitmap bitmapSaveOrigin = (Bitmap)Bitmap.FromFile(file);
                        bitmapFetch3 = new Bitmap(bitmapSaveOrigin, new Size(bitmapWidth, bitmapHeight));
                    }
                    catch
                    {

                    }
                    if (bitmapFetch3 != null)
                        bitmapSave = bitmapFetch3;

                    // With checkAlphaState false, hasAlpha stays false, and bitmapSave can be null
                    // even though true is returned.
                    if (checkAlphaState)
                        GetThumbneilBitmapFromTexture(t, backColor, bitmapWidth, bitmapHeight, ref bitmapSave, out hasAlpha);

                    // The texture is needed only for the thumbnail and alpha check, so it is
                    // released before returning.
                    t.Dispose();
                    return true;
                }
                else
                {
                    textureFileBytes = null;
                    bitmapSave = null;
                    hasAlpha = false;
                    return false;
                }

            }
            catch
            {
                // Any exception while loading, reading or converting resets the outputs and
                // reports failure.
                textureFileBytes = null;
                bitmapSave = null;
                hasAlpha = false;
                return false;
            }

        
        }

        /// <summary>
        /// Stream version, used for stored textures. Unlike the file overload, it scales only
        /// images larger than 4096 on either side, and it scales them to exactly 4096 by 4096
        /// without keeping the aspect ratio, so 5000 by 3000 becomes 4096 by 4096. Textures use the
        /// system-memory pool, and the alpha check always runs.
        /// </summary>
        public static bool Fetch(System.IO.MemoryStream textureFileStream, Device device, int bitmapWidth, int bitmapHeight, Color backColor, out byte[] textureFileBytes, out Bitmap bitmapSave, out bool hasAlpha)
        {
            bitmapSave = null;
            try
            {
                textureFileBytes = null;
                // The stream is rewound before each read because decoding or copying moves its
                // position.
                textureFileStream.Position = 0;
                Bitmap image = null;
                try
                {
                    image = (Bitmap)Bitmap.FromStream(textureFileStream);
                }
                catch
                {
                    image = null;
                }

                Texture t = null;
                if (image != null)
                {
                    if (image.Width > maxWidth || image.Height > maxHeight)
                    {
                        Bitmap scaled = new Bitmap(image, new Size(maxWidth, maxHeight));
                        System.IO.MemoryStream stream = new System.IO.MemoryStream();
                        scaled.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        stream.Position = 0;
                        textureFileBytes = new byte[stream.Length];
                        stream.Read(textureFileBytes, 0, (int)stream.Length);
                        stream.Close();
                        t = Texture.FromBitmap(device, scaled, Usage.None, Pool.SystemMemory);
                    }
                }
                // t is still null when GDI+ could not decode the stream or the image was within
                // the limit.
                if (t == null)
                {
                    textureFileStream.Position = 0;
                    t = TextureLoader.FromStream(device, textureFileStream,
                       -1,
                       -1,
                       -1,
                       Usage.None,
                       Format.A8B8G8R8,
                       Pool.SystemMemory,
                       Filter.Triangle | Filter.Mirror,
                       Filter.Triangle | Filter.Mirror,
                       0);

                    Surface s = t.GetSurfaceLevel(0);
                    int width = s.Description.Width;
                    int height = s.Description.Height;
                    s.Dispose();
                    // Squaring works as in the file overload: both sides are set to the larger
                    // one.
                    if (width != height)
                    {

                        t.Dispose();
                        textureFileStream.Position = 0;
                        int max = Math.Max(width, height);
                        t = TextureLoader.FromStream(device, textureFileStream,
                          max,
                          max,
                          -1,
                          Usage.None,
                          Format.A8B8G8R8,
                          Pool.SystemMemory,
                          Filter.Triangle | Filter.Mirror,
                          Filter.Triangle | Filter.Mirror,
                          0);
                    }

                    // The stored bytes are the whole stream copied from the start. The stream is
                    // then closed, so the caller cannot read it again.
                    textureFileStream.Position = 0;
                    textureFileBytes = new byte[textureFileStream.Length];
                    textureFileStream.Read(textureFileBytes, 0, (int)textureFileStream.Length);
                    textureFileStream.Close();
                }

                Bitmap bitmapFetch3 = null;

                // Any failure here leaves bitmapSave null, and the thumbnail is then built from
                // the texture.
                try
                {
                    Bitmap bitmapSaveOrigin = (Bitmap)Bitmap.FromStream(textureFileStream);
                    bitmapFetch3 = new Bitmap(bitmapSaveOrigin, new Size(bitmapWidth, bitmapHeight));
                }
                catch
                {

                }
                if (bitmapFetch3 != null)
                    bitmapSave = bitmapFetch3;

                GetThumbneilBitmapFromTexture(t, backColor, bitmapWidth, bitmapHeight, ref bitmapSave, out hasAlpha);

                t.Dispose();
                return true;
            }
            catch
            {
                
                textureFileBytes = null;
                bitmapSave = null;
                hasAlpha = false;
                return false;
            }


         }

        /// <summary>
        /// Gets a bitmap of the texture, using backColor, and the alpha flag from
        /// My3DUtil.GetBitmapFromTexture, passing a local copy by ref. When the caller had no
        /// bitmap, the result is scaled to bitmapWidth by bitmapHeight and handed back; otherwise
        /// the caller's reference is not replaced.
        /// </summary>
        private static void GetThumbneilBitmapFromTexture(Texture texture, Color backColor, int bitmapWidth, int bitmapHeight, ref Bitmap bitmap, out bool hasAlpha)
        {



            bool isNull = (bitmap == null);
            Bitmap bitmapTemp = bitmap;
            My3DUtil.GetBitmapFromTexture(texture, backColor, ref bitmapTemp, out hasAlpha);

            if (isNull)
            {
                bitmap = new Bitmap(bitmapTemp, new Size(bitmapWidth, bitmapHeight));
            }


        }



    }
}
