/*
 * Decodes base64 image text carried in XML entities and saves each image as a file in a Products
 * folder under the given output path. ExportImages reads the image, index and code elements by the
 * names passed in and builds a file name from the code. It hands the text to Base64ToImage, which
 * decodes it and saves it through System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Drawing;

namespace LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel
{
    class ImageWriter
    {
        public void ExportImages(IEnumerable<XElement> entities, string outputFileName, string imageElementName, string imageIndexElementName, string codeElementName)
        {
            Trace.WriteLine("Retrieve image data");
            Trace.WriteLine(outputFileName);

            foreach (XElement entity in entities)
            {
                // Elements missing from an entity give null; a missing image is logged as no image,
                // and a missing code throws at the Replace calls below.
                string image = (string)entity.Element(imageElementName);
                string imageIndex = (string)entity.Element(imageIndexElementName);
                string code = (string)entity.Element(codeElementName);

                if (!string.IsNullOrEmpty(image))
                {

                    string imageName = "";
                    // An empty index marks the primary image, while an absent index element (null)
                    // takes the else branch. Slashes in the code would act as path separators, so
                    // they become underscores: for example, code "A/1" with index "2" gives "A_1
                    // Picture_2.jpg", and with an empty index "A_1 Picture.jpg".
                    if (imageIndex=="") //Primary Image
                    {
                      imageName = Path.Combine(outputFileName, "Products", code.Replace("/", "_") + " Picture.jpg");
                    }
                    else
                    {
                    imageName = Path.Combine(outputFileName, "Products", code.Replace("/", "_") + " Picture_" + imageIndex + ".jpg");
                    }
                    Trace.WriteLine("Saving image to: "+imageName);

                    Base64ToImage(image, imageName);
                   }
                else
                {
                    Trace.WriteLine("No image for product " + code);
                }
            }
        }

        private void Base64ToImage(string base64String, string destination)
        {
             // FromBase64String throws on malformed text and FromStream throws when the bytes are
             // not an image; either stops the whole loop. The Products folder is not created here,
             // so it must already exist.
             byte[] imageBytes = Convert.FromBase64String(base64String);
            using (var ms = new MemoryStream(imageBytes))
            {
           using (var image= System.Drawing.Image.FromStream(ms))
           {
           image.Save(destination);
           }
            }
        }
      

    }
}
