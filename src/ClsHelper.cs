/*
 * Reads and edits the appSettings add entries of Config\App.config under the application base
 * directory, and splits a multi-frame image into GIF files. ClsXml loads the file once in its
 * constructor, works on that in-memory copy, and writes it back after each add, update or delete.
 * ClsExtractFrame walks each frame of an image, quantizes it, saves it as a numbered GIF and
 * returns all frames as bitmaps. The two classes share no state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Windows.Forms;

namespace GifImageFromAnimation
{
    class ClsXml
    {
		internal XmlDocument xmlDoc;
		
		public ClsXml()
		{
			xmlDoc = new XmlDocument();
			// With no resolver, references in the document to external resources are not fetched
			// while loading.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(AppDomain.CurrentDomain.BaseDirectory + "Config\\App.config");
		}
		
		~ClsXml()
		{
			xmlDoc = null;
		}
		
		/// <summary>
		/// Returns null when the appSettings section is missing, and an empty list when it has no
		/// add entries.
		/// </summary>
		public List<string> LoadAppConfig()
		{
			List<string> a_LstData = new List<string>();
            
			XmlNode xCnode = xmlDoc.SelectSingleNode("configuration/appSettings");
			if (xCnode != null)
			{
				string sData;
				foreach (XmlNode xn in xCnode.SelectNodes("add"))
				{
					// Every add entry must have key and value attributes; key="Delay"
					// value="100" becomes "Delay,100".
					sData = string.Format("{0},{1}", xn.Attributes["key"].Value, xn.Attributes["value"].Value);
					a_LstData.Add(sData);
				}
				
				return a_LstData;
			}
            return null;
		}
		public void AddKey(string strKey, string strValue)
		{
			XmlNode xCnode = xmlDoc.SelectSingleNode("configuration/appSettings");
			try
			{
				// An existing key is handed to UpdateKey, which saves the file itself.
				if (KeyExists(strKey))
				{
					UpdateKey(strKey, strValue);
				}
				else
				{
					// A new entry is a copy of the first add entry, which must exist.
					XmlNode oNewKey = xCnode["add"].Clone();
					oNewKey.Attributes["key"].Value = strKey;
					oNewKey.Attributes["value"].Value = strValue;
					
					xCnode.AppendChild(oNewKey);
					
					xmlDoc.Save(AppDomain.CurrentDomain.BaseDirectory + "Config\\App.config");
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		
		public void UpdateKey(string strKey, string newValue)
		{
			// AddKey checks KeyExists first, so this exception is raised only when UpdateKey is
			// called directly.
			if (!KeyExists(strKey))
				throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");
			
			XmlNodeList xCnode = xmlDoc.SelectNodes("configuration/appSettings/add");
			
			foreach (XmlNode xn in xCnode)
			{
				// The comparison is exact and case-sensitive, and every entry with the key is
				// changed, duplicates included.
				if (xn.Attributes["key"].Value == strKey)
					xn.Attributes["value"].Value = newValue;
			}
			xmlDoc.Save(AppDomain.CurrentDomain.BaseDirectory + "Config\\App.config");
		}
		
		public void DeleteKey(string strKey)
		{
			if (!KeyExists(strKey))
				throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");

			XmlNodeList xCnode = xmlDoc.SelectNodes("configuration/appSettings/add");
			
			foreach (XmlNode xn in xCnode)
			{
				if (xn.Attributes["key"].Value == strKey)
					xn.ParentNode.RemoveChild(xn);
			}
			
			xmlDoc.Save(AppDomain.CurrentDomain.BaseDirectory + "Config\\App.config");
		}
		
		public bool KeyExists(string strKey)
		{
			XmlNodeList xCnode = xmlDoc.SelectNodes("configuration/appSettings/add");
			
			foreach (XmlNode xn in xCnode)
			{
				// Stops at the first match; an add entry without a key attribute throws
				// NullReferenceException here.
				if (xn.Attributes["key"].Value == strKey)
					return true;
			}
			
			return false;
		}
    }
    class ClsExtractFrame
    {

        internal Bitmap[] Animate(string FileName, string OutputFolder,string OutputBaseName)
        {
            OctreeQuantizer quantizer = null;
            
            // The paths are built by plain joining, so the folder needs a trailing separator:
            // folder "C:\out\" and base "f" give "C:\out\f0.gif", "C:\out\f1.gif".
            string outputPath = OutputFolder + OutputBaseName;

            // load image
            Image image = Image.FromFile(FileName);

            // output frames

            FrameDimension fd = new FrameDimension(image.FrameDimensionsList[0]);
            // Counts frames along only the first dimension the image reports.
            int frameCount = image.GetFrameCount(fd);
            Bitmap[] frameImages = new Bitmap[frameCount];

            for (int i = 0; i < frameCount; i++) {
                // Quantize receives the whole image, so the frame selected here is the one it
                // reads.
                image.SelectActiveFrame(fd, i);
                quantizer = new OctreeQuantizer(255, 8);

                Bitmap frameImage = quantizer.Quantize(image);
                frameImages[i] = frameImage;
                frameImage.Save(outputPath +i +".gif", ImageFormat.Gif);
            }

            // Only the source image is released; the returned bitmaps stay with the caller.
            image.Dispose();

            return frameImages;
        }
    }
}
