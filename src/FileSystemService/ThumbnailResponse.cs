/*
 * Serves an image file as a thumbnail over HTTP, or the file itself when it is small. Send checks
 * that the file exists and compares its write time with a timestamp set by the caller, which can
 * end in a 404 or a 304 without decoding anything. Otherwise it decodes the image through a COM
 * imaging factory, scales it to fit inside the requested box, encodes it as JPEG into memory and
 * streams it after the headers. All decoding runs under one static lock, and any exception becomes
 * a 500 response that carries the exception text.
 */
using System;
using httpserv.Utils;
using httpserv.Responses;
using System.Runtime.InteropServices;
using System.IO;
using httpserv;
using System.Drawing;
using System.Drawing.Imaging;

namespace FileSystemService
{
    public class ThumbnailResponse : Response
    {
        /// <summary>
        /// Shared by every instance, so only one image is decoded at a time in the process.
        /// </summary>
        private static Object obj = new object();

        private string sFilePath;
        private string sdateModified;
        
        private int w;
        private int h;

        /// <summary>
        /// Compared with TimeStamp.Get of the file's last write time; when they are equal, Send
        /// answers 304 with no body, so it must be set before Send.
        /// </summary>
        public string sDateModified
        {
            get { return sdateModified; }
            set { sdateModified = value; }
        }

        /// <summary>
        /// w and h are the bounding box the thumbnail must fit into, not an exact output size.
        /// </summary>
        public ThumbnailResponse(HttpRequest request, string sFilePath, int w, int h) : base(request)
        {
            this.sFilePath = sFilePath;
            this.w = w;
            this.h = h;
        }

        /// <summary>
        /// Returns true only when the image or the 304 headers were sent; 404 and 500 paths send
        /// their own error response and return false.
        /// </summary>
        public override bool Send()
        {
            Microsoft.Drawing.IImage img = null;
            string error = null;
            Response response;

            Stream thumbStream = null;

            
            bool smallImage = false;
            FileInfo fi;

            try
            {
                // The trailing separator is trimmed so a path ending in a separator still resolves
                // as a file.
                fi = new FileInfo(sFilePath.TrimEnd(Path.DirectorySeparatorChar));

                if (!fi.Exists)
                {
                    response = new ErrorResponse(request, Response.ResponseType._404);
                    response.Send();
                    return false;
                }

                lock (obj)
                {
                    try
                    {
                        if (TimeStamp.Get(fi.LastWriteTime) == sdateModified)
                        {
                            rt = ResponseType._304;
                            return SendResponseHeaders();
                        }

                        // Forces a collection before decoding, freeing memory held by earlier
                        // images.
                        GC.Collect();

                        // The imaging factory is created from a fixed class ID and loads the image
                        // with its size information.
                        Microsoft.Drawing.IImagingFactory imgF = (Microsoft.Drawing.IImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("327ABDA8-072B-11D3-9D7B-0000F81EF32E")));
                        Microsoft.Drawing.IImage imgGlob;
                        imgF.CreateImageFromFile(sFilePath, out imgGlob);
                        Microsoft.Drawing.ImageInfo ii;
                        imgGlob.GetImageInfo(out ii);

                        // An image counts as small only when both sides are strictly under the
                        // box; 100x200 against 160x160 is not small.
                        if(ii.Width < w && ii.Height < h)
                            smallImage = true;
                        if (!smallImage)
                        {
                            int nOriginalWidth = (int)ii.Width, nOriginalHeight = (int)ii.Height;

                            /* Calcul des tailles optimales */
                            double ratio = (double)nOriginalWidth / (double)nOriginalHeight;
                            // Keeps the aspect ratio by shrinking one side: 800x600 into 160x160
                            // gives ratio 1.33 above 1.0, so the output is 160x120; 600x800 gives
                            // 120x160.
                            int oww = w, ohh = h;
                            double nWidthFactor = (double)oww / (double)ohh;
                            if (ratio > nWidthFactor)
                                ohh = (int)(w / ratio);
                            else
                                oww = (int)(ratio * h);


                            /* Récupération de la miniature intégrée */
                            imgGlob.GetThumbnail(0, 0, ref img);
                            img.GetImageInfo(out ii);
                            // If the embedded thumbnail is narrower than the box, the full image
                            // is drawn instead, and only the unused object is released.
                            if (ii.TileWidth < w)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(img); // On ne sait jamais
                                img = imgGlob;
                                imgGlob = null;
                            }
                            else
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(imgGlob);
                                imgGlob = null;
                            }

                            // The bitmap has exactly the fitted size, so the image is drawn to
                            // fill it; the gray clear shows through wherever nothing is drawn.
                            Bitmap bmp = new Bitmap(oww, ohh, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            using (bmp)
                            {
                                // Affichage de l'image dans le bitmap
                                Graphics graphics = Graphics.FromImage(bmp);
                                IntPtr hdc = graphics.GetHdc();
                                System.Drawing.Rectangle rc = new System.Drawing.Rectangle(0, 0, oww, ohh);

                                // Fond gris
                                graphics.Clear(System.Drawing.Color.Gray);

                                img.Draw(hdc, ref rc, System.IntPtr.Zero);
                                graphics.Dispose();

                                System.Runtime.InteropServices.Marshal.ReleaseComObject(img);
                                GC.Collect();

                                // Transfert dans un flux
                                thumbStream = new MemoryStream(64000);
                                bmp.Save(thumbStream, ImageFormat.Jpeg);
                            }
                        }
                        else // Petite image, pas besoin de miniature
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(imgGlob);
                            thumbStream = File.Open(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }

                        /* Récupération et envoi des octets de la miniature */
                        thumbStream.Position = 0;
                        int radbytes = 0;
                        byte[] buffer = new byte[4096];

                        long datalength = thumbStream.Length;

                        // A small image is sent unchanged, so its MIME type comes from the file
                        // extension instead of JPEG.
                        if(!smallImage)
                            this.sMime = FileTypes.GetMimeType("jpg");
                        else
                            this.sMime = FileTypes.GetMimeType(fi.Extension);

                        this.datalength = datalength;
                        // Headers need the final length, which is why the whole thumbnail is
                        // encoded into memory before any bytes are written.
                        this.SendResponseHeaders();


                        // Copies in 4096-byte chunks until the stream position reaches the length
                        // measured above.
                        while (thumbStream.Position != datalength)
                        {
                            radbytes = thumbStream.Read(buffer, 0, buffer.Length);
                            ns.Write(buffer, 0, radbytes);
                        }
                        thumbStream.Close();
                    }
                    catch (Exception e)
                    {
                        error = e.ToString();
                    }
                    finally
                    {
                        if (thumbStream != null)
                            thumbStream.Close();
                        GC.Collect();
                    }
                } // lock

                // An error caught inside the lock falls through to the 500 response below, the
                // same as one caught outside it.
                if (error == null)
                    return true;
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            
            response = new ErrorResponse(request, Response.ResponseType._500);
            ((ErrorResponse)response).message = error;
            response.Send();

            return false;
        }
    }
}
