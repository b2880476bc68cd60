/*
 * Holds the settings, coordinate and image helpers of a PDFBox-based PDF signer. Setters store
 * appearance options, a rotation, an origin mode and native callbacks (wrapped as delegates) in
 * fields that other signing code reads. The coordinate helpers read page sizes from m_doc, so a
 * document must be loaded before they are called. CrossPageSplit cuts one seal image into first,
 * middle and last pieces, builds them in the shared m_CrossPageSeallists, copies them into result
 * objects and clears the list in a finally block. The DocMDP helpers write and read a
 * certification permission in both the signature dictionary and the catalog.
 */
namespace TalmeVio
{

	using System;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;

	using System.Windows.Forms;

	using System.Collections.Generic;
	using org.apache.pdfbox.cos;
	using org.apache.pdfbox.pdmodel.common;
	using StringBuilder = java.lang.StringBuilder;
	using Rectangle = System.Drawing.Rectangle;
	using Graphics = System.Drawing.Graphics;
	using Image = System.Drawing.Image;
	using Bitmap = System.Drawing.Bitmap;
	using Rectangle2D = java.awt.geom.Rectangle2D;
	using RotateFlipType = System.Drawing.RotateFlipType;
	using ImageFormat = System.Drawing.Imaging.ImageFormat;
	using GraphicsUnit = System.Drawing.GraphicsUnit;
	using PDSignature = org.apache.pdfbox.pdmodel.interactive.digitalsignature.PDSignature;
	using PDSignatureField = org.apache.pdfbox.pdmodel.interactive.form.PDSignatureField;
	using PDAcroForm = org.apache.pdfbox.pdmodel.interactive.form.PDAcroForm;
	using DateTimeOffset = System.DateTimeOffset;
	using DateTime = System.DateTime;
	using PDFont = org.apache.pdfbox.pdmodel.font.PDFont;
	using PDDocument = org.apache.pdfbox.pdmodel.PDDocument;
	using PDPage = org.apache.pdfbox.pdmodel.PDPage;

	public partial class SignatureCreator : ISignatureCreator, IObjectSafety
	{
		/// <summary>
		/// Breaks text into rows that fit width at fontsize, splitting at CRLF or at the first
		/// character that makes the row too wide; that character stays in the row it overflowed.
		/// getStringWidth returns 1/1000 text-space units, hence the divide by 1000 and multiply by
		/// fontsize. Empty text skips the loop and returns no rows with maxTextWidth 0.
		/// </summary>
		private List<string> GetTextRows(PDFont fontLoad, int fontsize, string text, int width, out int maxTextWidth)
		{
			int start = 0;
			int end = 0;

			int len = text.Length;
			maxTextWidth = 0;
			List<string> rows = new List<string>();
			for (int i = 0; i < len; i++)
			{
				end = i + 1;
				string temp = text.Substring(start, end - start);
				// The last character flushes everything from start, so trailing text always
				// becomes a row.
				if (i == len - 1)
				{
					rows.Add(text.Substring(start));
				}
				else if (end + 1 < text.Length && text.Substring(end, 2) == "\r\n")
				{
					rows.Add(text.Substring(start, end - start));
					// Skips past the CRLF: for "ab\r\ncd" at i=1 the row "ab" is added, i becomes
					// 3, start becomes 4, and the loop's i++ lands on 'c'.
					i += 2;
					start = i + 1;
				}
				else if (fontLoad.getStringWidth(temp) / 1000 * fontsize > width)
				{
					rows.Add(text.Substring(start, end - start));
					start = end;
				}

				if (rows.Count > 0)
				{
					// Measures only the newest row, so the running maximum covers every row once
					// it has been added.
					maxTextWidth = Math.Max(GetTextWidth(rows.Last(), fontsize), maxTextWidth);
				}
			}

			return rows;
		}

		/// <summary>
		/// Maps a rectangle given with its y measured down from the top into PDF lower-left
		/// coordinates, taking page rotation into account; pageNum is 1-based. For rotation 0 with
		/// a media box 842 high, y 100 and height 50, the rectangle spans y 692 to 742. Rotations
		/// other than 90, 180 and 270 use the rotation-0 mapping.
		/// </summary>
		private PDRectangle createSignatureRectangle(PDDocument doc, int pageNum, Rectangle2D humanRect)
		{
			float x = (float)humanRect.getX();
			float y = (float)humanRect.getY();
			float width = (float)humanRect.getWidth();
			float height = (float)humanRect.getHeight();

			PDPage page = doc.getPage(pageNum - 1);
			PDRectangle pageRect = new PDRectangle();
			switch (page.getRotation())
			{
				// At 90 degrees the x and y inputs swap axes directly, with no flip against the
				// media box.
				case 90:
					pageRect.setLowerLeftY(x);
					pageRect.setUpperRightY(x + width);
					pageRect.setLowerLeftX(y);
					pageRect.setUpperRightX(y + height);
					break;
				// At 180 degrees x is mirrored against the media box width while y is used as
				// given.
				case 180:
					pageRect.setUpperRightX(page.getMediaBox().getWidth() - x);
					pageRect.setLowerLeftX(page.getMediaBox().getWidth() - x - width);
					pageRect.setLowerLeftY(y);
					pageRect.setUpperRightY(y + height);
					break;
				case 270:
					pageRect.setLowerLeftY(page.getMediaBox().getHeight() - x - width);
					pageRect.setUpperRightY(page.getMediaBox().getHeight() - x);
					pageRect.setLowerLeftX(page.getMediaBox().getWidth() - y - height);
					pageRect.setUpperRightX(page.getMediaBox().getWidth() - y);
					break;
				case 0:
				default:
					pageRect.setLowerLeftX(x);
					pageRect.setUpperRightX(x + width);
					pageRect.setLowerLeftY(page.getMediaBox().getHeight() - height - y);
					pageRect.setUpperRightY(page.getMediaBox().getHeight() - y);
					break;
			}

			return pageRect;
		}


		/// <summary>
		/// Decodes the base64 image and cuts it into up to num vertical strips, working left to
		/// right, each on a white background.
		/// </summary>
		private Image[] GetImagePartition(int num, string imageBase64)
		{
			var ms = new MemoryStream(Convert.FromBase64String(imageBase64));
			var list = new List<Image>();
			Image sourceImage = Image.FromStream(ms);
			int globeWidth = sourceImage.Width;
			int globeHeight = sourceImage.Height;
			// num must be at least 1. Strip width is an even share, for example a 300 px image
			// over 3 pages gives 100 px. A configured m_acrossPageMinWidth above 5 raises a smaller one,
			// and nothing is ever narrower than 5 px.
			int width = sourceImage.Width / num;
			// Raising the strip width can use up the image before num strips are made, so fewer
			// strips may come back.
			if (m_acrossPageMinWidth > 5 && width < m_acrossPageMinWidth)
			{
				width = m_acrossPageMinWidth;
			}

			if (width < 5)
			{
				width = 5;
			}
			int offsetX = 0;
			int offsetY = 0;
			var sumWidth = 0;
			Bitmap b = null;
			// A 300 px image with num 3 and a minimum of 150 gives two 150 px strips: the second
			// one reaches the right edge and the loop exits early.
			for (int i = 0; i < num; i++)
			{
				if (i == num - 1)
				{
					// The last strip takes whatever width is left, so rounding leftovers from the
					// even share end up there.
					width = sourceImage.Width - sumWidth;
				}

				if (width < 5)
				{
					width = 5;
				}

				b = new Bitmap(width, sourceImage.Height);
				using (var g = Graphics.FromImage(b))
				{
					g.Clear(System.Drawing.Color.White);
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

					// Both rectangles use the full image size, and the source starts at offsetX;
					// the strip bitmap clips the drawing to its own width.
					Rectangle rectDest = new Rectangle(0, 0, globeWidth, globeHeight);
					Rectangle rectSrc = new Rectangle(offsetX, offsetY, globeWidth, globeHeight);

					g.DrawImage(sourceImage, rectDest, rectSrc, GraphicsUnit.Pixel);

					offsetX += width;
					if (offsetX >= globeWidth)
					{
						list.Add(b);
						offsetX = 0;
						break;
					}
				}

				sumWidth += width;
				list.Add(b);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Always throws, so callers cannot turn this option on through this method.
		/// </summary>
		public void SetAcorssPageSealSignatureEnable(bool param)
		{
			throw new System.Exception("SetAcorssPageSealSignatureEnable方法暂不支持");
		}

		public void SetBatchSealSignatureEnable(bool param)
		{
			throw new System.Exception("SetBatchSealSignatureEnable方法暂不支持");
		}

		/// <summary>
		/// Encodes the bitmap as JPEG and returns the bytes.
		/// </summary>
		private static byte[] BitmapByte(System.Drawing.Bitmap bitmap)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Jpeg);
				byte[] data = new byte[stream.Length];

				// Save leaves the stream positioned at its end, so it is rewound before reading.
				stream.Seek(0, SeekOrigin.Begin);
				stream.Read(data, 0, Convert.ToInt32(stream.Length));

				return data;
			}
		}

		/// <summary>
		/// Copies a width by height region starting at offsetX, offsetY onto a white canvas; any
		/// part outside the source stays white.
		/// </summary>
		private Bitmap GetPartOfImageRec(Bitmap sourceBitmap, int width, int height, int offsetX, int offsetY)
		{
			var bitImage = new Bitmap(width, height);
			using (var g = Graphics.FromImage(bitImage))
			{
				g.Clear(System.Drawing.Color.White);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

				Rectangle rectDest = new Rectangle(0, 0, width, height);
				Rectangle rectSrc = new Rectangle(offsetX, offsetY, width, height);

				g.DrawImage(sourceBitmap, rectDest, rectSrc, GraphicsUnit.Pixel);
			}

			return bitImage;
		}

		/// <summary>
		/// Cuts a full-height band between two width fractions. For a 500 px image, 0.3 to 0.7
		/// gives x 150 and width 200; the int casts truncate.
		/// </summary>
		private static Bitmap GetPercentageImageRec(Bitmap sourceBitmap, float startpercentage, float endpercentage)
		{
			int width = (int)(sourceBitmap.Width * (endpercentage - startpercentage));
			int height = sourceBitmap.Height;
			var bitImage = new Bitmap(width, height);
			using (var g = Graphics.FromImage(bitImage))
			{
				int x = 0;
				int y = 0;
				x = (int)(sourceBitmap.Width * startpercentage);
				g.Clear(System.Drawing.Color.White);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

				Rectangle rectDest = new Rectangle(0, 0, width, height);
				Rectangle rectSrc = new Rectangle(x, y, width, height);

				g.DrawImage(sourceBitmap, rectDest, rectSrc, GraphicsUnit.Pixel);
			}

			return bitImage;
		}

		/// <summary>
		/// Returns the bitmap as base64 BMP; on failure it shows a message box and returns an empty
		/// string instead of throwing.
		/// </summary>
		private string BMPToBase64(Bitmap bmp)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				bmp.Save(ms, ImageFormat.Bmp);
				byte[] arr = new byte[ms.Length];
				ms.Position = 0;
				ms.Read(arr, 0, (int)ms.Length);
				ms.Close();
				return Convert.ToBase64String(arr);
			}
			catch (System.Exception ex)
			{
				MessageBox.Show("BMPToBase64 转换失败 Exception:" + ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Like GetPartOfImageRec, but with no white fill or quality settings, so uncovered areas
		/// keep the new 32-bit bitmap's transparent pixels.
		/// </summary>
		private Bitmap GetBitmapPartOfImageRec(Bitmap sourceBitmap, int width, int height, int offsetX, int offsetY)
		{
			var bitImage = new Bitmap(width, height);
			using (var g = Graphics.FromImage(bitImage))
			{
				Rectangle rectDest = new Rectangle(0, 0, width, height);
				Rectangle rectSrc = new Rectangle(offsetX, offsetY, width, height);

				g.DrawImage(sourceBitmap, rectDest, rectSrc, GraphicsUnit.Pixel);
			}

			return bitImage;
		}

		public void SetBackGroundTextFontSize(int fontsize)
		{
			this.m_backGroundTextFontSize = fontsize;
		}

		public void SetBackGroundTextFontPath(string fontPath)
		{
			this.m_backGroundTextFontPath = fontPath;
		}

		public void SetBackGroundText(string text)
		{
			this.m_backGroundText = text;
		}

		public void SetBackGroundTextHeightPercentage(float percentage)
		{
			this.m_broundTextHeightPercentage = percentage;
		}

		public void SetBackGroundTextWidthPercentage(float percentage)
		{
			this.m_broundTextWidthPercentage = percentage;
		}

		/// <summary>
		/// Makes the signature a DocMDP certification. A TransformParams dictionary carries P (the
		/// permission level) and V 1.2, a SigRef dictionary with the DocMDP transform and SHA1
		/// digest wraps it, and that goes into the signature's Reference array. The catalog's
		/// Perms/DocMDP entry then points at the signature. setNeedToBeUpdated marks each object so
		/// an incremental save writes it.
		/// </summary>
		public static void setMDPPermission(PDDocument doc, PDSignature signature, int accessPermissions)
		{
			COSDictionary sigDict = signature.getCOSObject();

			// DocMDP specific stuff
			COSDictionary transformParameters = new COSDictionary();
			transformParameters.setItem(COSName.TYPE, COSName.getPDFName("TransformParams"));
			transformParameters.setInt(COSName.P, accessPermissions);
			transformParameters.setName(COSName.V, "1.2");
			transformParameters.setNeedToBeUpdated(true);

			COSDictionary referenceDict = new COSDictionary();
			referenceDict.setItem(COSName.TYPE, COSName.getPDFName("SigRef"));
			referenceDict.setItem("TransformMethod", COSName.DOCMDP);
			referenceDict.setItem("DigestMethod", COSName.getPDFName("SHA1"));
			referenceDict.setItem("TransformParams", transformParameters);
			referenceDict.setNeedToBeUpdated(true);

			COSArray referenceArray = new COSArray();
			referenceArray.add(referenceDict);
			sigDict.setItem("Reference", referenceArray);
			referenceArray.setNeedToBeUpdated(true);

			// Catalog
			COSDictionary catalogDict = doc.getDocumentCatalog().getCOSObject();
			COSDictionary permsDict = new COSDictionary();
			// A new Perms dictionary replaces any existing one in the catalog.
			catalogDict.setItem(COSName.PERMS, permsDict);
			permsDict.setItem(COSName.DOCMDP, signature);
			catalogDict.setNeedToBeUpdated(true);
			permsDict.setNeedToBeUpdated(true);
		}


		/// <summary>
		/// Follows the catalog's Perms, DocMDP, Reference and the first DocMDP SigRef to its
		/// TransformParams P. A missing P reads as 2, and a value outside 1 to 3 (for example 5)
		/// also becomes 2. The method returns 0 when any link in that chain is missing.
		/// </summary>
		public static int getMDPPermission(PDDocument doc)
		{
			COSBase permsDict = doc.getDocumentCatalog().getCOSObject().getDictionaryObject(COSName.PERMS);
			if (permsDict is COSDictionary)
			{
				COSDictionary theDict = (COSDictionary)permsDict;
				COSBase basedictionary = theDict.getDictionaryObject(COSName.DOCMDP);
				if (basedictionary is COSDictionary)
				{
					COSDictionary signatureDict = (COSDictionary)basedictionary;
					COSBase basearray = signatureDict.getDictionaryObject("Reference");
					if (basearray is COSArray)
					{
						COSArray refArray = (COSArray)basearray;
						for (int i = 0; i < refArray.size(); ++i)
						{
							basedictionary = refArray.getObject(i);
							if (basedictionary is COSDictionary)
							{
								COSDictionary sigRefDict = (COSDictionary)basedictionary;
								if (COSName.DOCMDP.Equals(sigRefDict.getDictionaryObject("TransformMethod")))
								{
									basedictionary = sigRefDict.getDictionaryObject("TransformParams");
									if (basedictionary is COSDictionary)
									{
										COSDictionary paramsDict = (COSDictionary)basedictionary;
										int accessPermissions = paramsDict.getInt(COSName.P, 2);
										if (accessPermissions < 1 || accessPermissions > 3)
											accessPermissions = 2;
										return accessPermissions;
									}
								}
							}
						}
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Gives the signature field a SigFieldLock dictionary with Action All, the PDF form of
		/// locking every field once the signature is applied.
		/// </summary>
		public static void setLock(PDSignatureField pdSignatureField, PDAcroForm acroForm)
		{
			COSDictionary fieldDict = new COSDictionary();
			fieldDict.setItem(COSName.getPDFName("Action"), COSName.getPDFName("All"));
			fieldDict.setItem(COSName.TYPE, COSName.getPDFName("SigFieldLock"));
			pdSignatureField.getCOSObject().setItem(COSName.getPDFName("Lock"), fieldDict);
		}

		/// <summary>
		/// Creates a fully transparent PNG of the given size and returns it as base64.
		/// </summary>
		private string makeBankImage(int width, int height)
		{
			var bmp = new Bitmap(width, height);
			Graphics g = Graphics.FromImage(bmp);
			g.Clear(System.Drawing.Color.Transparent);

			using (MemoryStream MS = new MemoryStream())
			{
				bmp.Save(MS, ImageFormat.Png);
				byte[] data = new byte[MS.Length];

				MS.Seek(0, SeekOrigin.Begin);
				MS.Read(data, 0, Convert.ToInt32(MS.Length));

				return Convert.ToBase64String(data);
			}
		}

		/// <summary>
		/// Stores the origin mode that originalPointLocation applies; no value is rejected and the
		/// result is always true.
		/// </summary>
		public bool SetOriginalPointLocation(int originalPointLocation)
		{
			this.m_originalPointLocation = originalPointLocation;
			return true;
		}

		public void SetBackGroundTextHorizontalAlignment(int alignment)
		{
			this.m_horizontalAlignment = alignment;
		}

		public void SetBackGroundCertSignerNameVisible(bool isVisible)
		{
			this.m_signerNameVisible = isVisible;
		}

		public void SetBackGroundCertSubjectCVisible(bool isVisible)
		{
			this.m_certSubjectCVisisble = isVisible;
		}

		public void SetBackGroundCertSubjectSTVisible(bool isVisible)
		{
			this.m_certSubjectSTVisisble = isVisible;
		}

		public void SetBackGroundCertSubjectLVisible(bool isVisible)
		{
			this.m_certSubjectLVisisble = isVisible;
		}

		public void SetBackGroundCertSubjectOVisible(bool isVisible)
		{
			this.m_certSubjectOVisisble = isVisible;
		}

		public void SetBackGroundCertSubjectOUVisible(bool isVisible)
		{
			this.m_certSubjectOUVisisble = isVisible;
		}

		public void SetBackGroundCertSubjectCNVisible(bool isVisible)
		{
			this.m_certSubjectCNVisisble = isVisible;
		}

		public void SetBackGroundTextTimeVisible(bool isVisible)
		{
			this.m_timeTextVisisble = isVisible;
		}

		/// <summary>
		/// Formats the time when this method is called, not when signing happens. Format 1 gives a
		/// date with Chinese year, month and day markers, 2 gives the current culture's default
		/// local date and time, and any other value leaves m_timeText unchanged.
		/// </summary>
		public void SetBackGroundTextTimeFormat(int format)
		{
			switch (format)
			{
				case 1:
					m_timeText = DateTime.Now.ToString("yyyy年MM月dd日");
					break;
				case 2:
					m_timeText = DateTimeOffset.UtcNow.ToLocalTime().ToString();
					break;
				default:
					return;
			}
		}

		public void SetBackGroundAutoFixTextFontSize(bool autoFix)
		{
			this.m_backGroundAutoFixTextFontSize = autoFix;
		}

		public void SetBackGroundLeftSizeTextFontSize(int fontsize)
		{
			this.m_backGroundLeftSideTextFontSize = fontsize;
		}

		public void SetBackGroundRightSizeTextFontSize(int fontsize)
		{
			this.m_backGroundRightSideTextFontSize = fontsize;
		}

		public bool IsReloadDocAfterSig()
		{
			return this.m_bReloadAfterSign;
		}

		/// <summary>
		/// Only the value 1 turns reloading on; every other value turns it off.
		/// </summary>
		public void SetReloadDocAfterSig(int reload)
		{
			if (1 == reload)
			{
				this.m_bReloadAfterSign = true;
			}
			else
			{
				this.m_bReloadAfterSign = false;
			}

		}

		/// <summary>
		/// Accepts only right-angle rotations; any other value records and logs an error, returns
		/// false and leaves m_rotation unchanged.
		/// </summary>
		public bool SetRotation(int rotation)
		{
			if (rotation != 0 && 90 != rotation && 180 != rotation && 270 != rotation)
			{
				this.m_errorMsg = FormatErrorMsg.ErrorMsg("错误的旋转角度");
				log.Error(this.m_errorMsg);
				return false;
			}
			this.m_rotation = rotation;
			return true;
		}

		/// <summary>
		/// Wraps the native function pointer in a managed delegate; this overload leaves any
		/// context stored earlier unchanged.
		/// </summary>
		public void SetSignCallBack(System.IntPtr callbackPtr)
		{
			this.m_signHashCallBack = (SignHashCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(SignHashCallbackDelegate));
		}

		/// <summary>
		/// Also keeps the caller's context pointer beside the delegate.
		/// </summary>
		public void SetSignCallBack(System.IntPtr callbackPtr, System.IntPtr callbackPtrContext)
		{
			this.m_signHashCallBack = (SignHashCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(SignHashCallbackDelegate));
			this.m_signHashCallBackContext = callbackPtrContext;
		}

		public void SetSignDataCallBack(System.IntPtr callbackPtr)
		{
			this.m_signDataCallBack = (SignDataCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(SignDataCallbackDelegate));
		}

		public void SetSignTbsCallBack(System.IntPtr callbackPtr)
		{
			this.m_signTbsCallBack = (SignTbsCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(SignTbsCallbackDelegate));
		}

		public void SetSignGMDataWithHashSM3CallBack(System.IntPtr callbackPtr, System.IntPtr context)
		{
			this.m_signGMDataWithSM3HashCallBack = (SignGMDataWithSM3HashCallbackDelegate)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(SignGMDataWithSM3HashCallbackDelegate));
			this.m_signGMDataWithSM3HashCallBackContext = context;
		}

		/// <summary>
		/// Sets the flag; nothing in this file clears it again.
		/// </summary>
		public void UseGMSignature()
		{
			this.m_bGMSignatureFlag = true;
		}

		/// <summary>
		/// Rotates the seal image by m_rotation and moves the rectangle to match, against the
		/// page's media box. With a 595 by 842 page, x 100, y 200, width 80 and height 40, 90
		/// degrees gives width 40, height 80, x 200 and y 842-100-80=662, while 180 gives x
		/// 595-100-80=415 and y 842-200-40=602. A pageNum of zero or less leaves every argument
		/// unchanged.
		/// </summary>
		public void rotation_flip(int pageNum, ref string image, ref int xPos, ref int yPos, ref int width, ref int height)
		{
			if (pageNum <= 0)
			{
				return;
			}

			// Rotation 0 returns before the image is decoded, so the image string comes back
			// unchanged (an invisible seal may have none). Every other rotation returns it as PNG.
			if (this.m_rotation == 0)
			{
				return;
			}

			PDPage pdpage = this.m_doc.getPage(pageNum - 1);
			int mediaboxWidth = (int)pdpage.getMediaBox().getWidth();
			int mediaboxHeight = (int)pdpage.getMediaBox().getHeight();

			var imageStream = new MemoryStream(Convert.FromBase64String(image));
			Image srcImage = Image.FromStream(imageStream);

			int temp;
			switch (this.m_rotation)
			{
				case 90:
					// The image is turned the opposite way to the page rotation, so 90 uses a
					// 270-degree turn.
					srcImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
					temp = width;
					width = height;
					height = temp;
					temp = xPos;
					xPos = yPos;
					// height already holds the swapped value here, so the new height is the one
					// subtracted.
					yPos = mediaboxHeight - temp - height;
					break;
				case 180:
					srcImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
					xPos = mediaboxWidth - xPos - width;
					yPos = mediaboxHeight - yPos - height;
					break;
				case 270:
					srcImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
					temp = width;
					width = height;
					height = temp;
					temp = xPos;
					// width already holds the swapped value, so x is measured back from the right
					// edge by the new width.
					xPos = mediaboxWidth - yPos - width;
					yPos = temp;
					break;
			}

			MemoryStream ms = new MemoryStream();
			srcImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			image = Convert.ToBase64String(ms.ToArray());
			ms.Close();

			return;
		}

		/// <summary>
		/// Converts the caller's y to a bottom-left origin according to m_originalPointLocation,
		/// then copies the result to the batch and cross-page item lists.
		/// </summary>
		public void originalPointLocation(int pageNum, ref int xPos, ref int yPos)
		{
			if (pageNum <= 0)
			{
				return;
			}
			var page = this.m_doc.getPage(pageNum - 1);
			var mediaboxHeight = (int)page.getMediaBox().getHeight();
			var mediaboxWidth = (int)page.getMediaBox().getWidth();
			var rotate = page.getRotation();

			// 需要统一为左下角为原点位置
			switch (rotate)
			{
				// For 90 and 270 the width and height swap, so the flip below uses the height the
				// page shows rotated.
				case 90:
					var temp = mediaboxWidth;
					mediaboxWidth = mediaboxHeight;
					mediaboxHeight = temp;
					break;
				case 270:
					temp = mediaboxWidth;
					mediaboxWidth = mediaboxHeight;
					mediaboxHeight = temp;
					break;
				case 0:
					break;
				case 180:
					break;
			}

			if (m_originalPointLocation == 1)
			{
				// Mode 1 measures y from the top, so it is flipped: with height 842, y 100 becomes
				// 742.
				yPos = mediaboxHeight - yPos;
			}
			else if (m_originalPointLocation == 2)
			{
				//不做变换

			}
			else if (m_originalPointLocation == 3)
			{
				//不做变换
			}
			else if (m_originalPointLocation == 4)
			{
				//不做变换
				return;
			}

			// Items from index 1 onward receive the same coordinates; item 0 is left as it is.
			if (m_bUseBatchSealAllPageSeal && m_bUseBatchSealAllPageSeal)
			{
				//所有页面使用相同的坐标位置
				for (int i = 1; i < m_BathPageSeallists.Count; i++)
				{
					m_BathPageSeallists[i].m_xPos = xPos;
					m_BathPageSeallists[i].m_yPos = yPos;
				}
			}
			if (m_bCrossAllPageSeal && m_bCrossAllPageSeal)
			{
				//所有页面使用相同的坐标位置
				for (int i = 1; i < m_CrossPageSeallists.Count; i++)
				{
					// Only y is set: each strip's x is at the right edge of its page, for its own width.
					m_CrossPageSeallists[i].m_yPos = yPos;
				}
			}
		}
		/// <summary>
		/// Returns keyword hits grouped by page, or null when the file is not loaded, nothing
		/// matches, m_doc is null or the search throws.
		/// </summary>
		public IKeyWordInDoc GetKeyWordInfo(System.String keyWord)
		{
			if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
			{
				m_errorMsg = FormatErrorMsg.ErrorMsg("源文件未加载成功");
				log.Error(m_errorMsg);
				return null;
			}
			try
			{
				if (m_doc != null)
				{
					StringBuilder sbKeyWord = new StringBuilder();
					sbKeyWord.append(keyWord);

					PDFKeyWordSearch keyWordSearch = new PDFKeyWordSearch(m_doc, sbKeyWord, 1);
					IList<PdfPosition> lstKeyWords = keyWordSearch.KeywordPositionList;

					int endPage = m_doc.getNumberOfPages();
					//索引numpage 1开始计数
					for (int numpage = 1; numpage <= endPage; numpage++)
					{
						keyWordSearch.SetPageNumber(numpage);
						lstKeyWords = keyWordSearch.KeywordPositionList;
					}

					if (lstKeyWords.Count == 0)
					{
						m_errorMsg = FormatErrorMsg.ErrorMsg("没有找到一个符合的关键字位置信息!");
						log.Error(m_errorMsg);
						return null;
					}

					List<KeyWordInPage> lstInPage = new List<KeyWordInPage>();
					int currentPage = 0;
					List<KeyWord> keywords = new List<KeyWord>();
					// Groups runs of hits that share a page; a page that reappears after a
					// different page starts a new group. Coordinates are truncated to int.
					foreach (PdfPosition pos in lstKeyWords)
					{
						KeyWord keyword = new KeyWord();
						if (pos.PageNum != currentPage)
						{
							keywords = new List<KeyWord>();
							KeyWordInPage pageItem = new KeyWordInPage();
							pageItem.m_pageNum = pos.PageNum;
							pageItem.m_keywords = keywords;
							lstInPage.Add(pageItem);
							currentPage = pos.PageNum;
						}
						keyword.m_x = (int)pos.X;
						keyword.m_y = (int)pos.Y;
						keywords.Add(keyword);
					}
					return new KeyWordInDoc()
					{
						m_keywordInPage = lstInPage
					};
				}
			}
			catch (System.Exception e)
			{
				// The error text is kept in m_errorMsg but not logged on this path.
				m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
				return null;
			}
			return null;
		}

		/// <summary>
		/// Splits a seal image across startPage to endPage (type 1 only). An endPage of -1 means
		/// the page count, and a width or height of -1 takes the image's own size. Each resulting
		/// entry holds a page number, rectangle and image bytes.
		/// </summary>
		public ICrossPageInfo[] CrossPageSplit(int type, string imageBase64, int startPage, int endPage, int xPos, int yPos,
			int width, int height)
		{
			if (1 != type)
			{
				m_errorMsg = FormatErrorMsg.ErrorMsg("暂不支持的切割类型");
				log.Error(m_errorMsg);
				return null;
			}

			if (m_fileStatus == PdfFileStatus.NotLoaded || m_fileStatus == PdfFileStatus.LoadedFailed)
			{
				m_errorMsg = FormatErrorMsg.ErrorMsg("源文件未加载成功");
				log.Error(m_errorMsg);
				return null;
			}

			if (endPage == -1)
			{
				endPage = GetPagesCount();
			}

			try
			{
				var firstImage = "";
				float firstWidth = 0f;
				string middleImage = "";
				string lastImage = "";
				float lastWidth = 0f;
				int sliceWidth = 0;

				MemoryStream ms = new MemoryStream(Convert.FromBase64String(imageBase64));
				Image sourceImage = Image.FromStream(ms);
				int pages = endPage - startPage + 1;
				Bitmap sourceBitmap = new Bitmap(sourceImage);
				if (width == -1)
				{
					width = sourceBitmap.Width;
				}
				if (height == -1)
				{
					height = sourceBitmap.Height;
				}

				// The share of the image given to the first, middle and last pieces depends on the
				// page count: halves for 2 pages, 30/40/30 percent for 3 to 10, and 20/60/20 percent
				// beyond 10.
				if (pages == 2)
				{
					firstImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.0f, 0.5f));
					firstWidth = width * 0.5f;
					lastImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.5f, 1f));
					lastWidth = width * 0.5f;
					sliceWidth = (int)(width * 0.5f);
				}
				if (pages > 2 & pages <= 10)
				{
					firstImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.0f, 0.3f));
					firstWidth = width * 0.3f;
					middleImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.3f, 0.7f));
					lastImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.7f, 1f));
					lastWidth = width * 0.3f;
					sliceWidth = (int)(width * 0.4f) / (pages - 2);
				}
				if (pages > 10)
				{
					firstImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.0f, 0.2f));
					firstWidth = width * 0.2f;
					middleImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.2f, 0.8f));
					lastImage = BMPToBase64(GetPercentageImageRec(sourceBitmap, 0.8f, 1f));
					lastWidth = width * 0.2f;
					sliceWidth = (int)(width * 0.6f) / (pages - 2);
				}

				//第一页
				int rotPageWidth = GetRolPageWidth(startPage);
				CrossPageSealItem item = new CrossPageSealItem();
				item.m_pageNum = startPage;
				// The x is the value GetRolPageWidth returns minus the piece width, so each piece
				// ends at that x.
				item.m_xPos = rotPageWidth - (int)firstWidth;
				item.m_yPos = yPos;
				item.m_width = (int)firstWidth;
				item.m_height = height;
				item.m_QxImage = Convert.FromBase64String(firstImage);
				// The first item is added now and the last item only after the middle pages, so
				// the list stays in page order.
				m_CrossPageSeallists.Add(item);

				//最后一页
				rotPageWidth = GetRolPageWidth(endPage);
				CrossPageSealItem lastItem = new CrossPageSealItem();
				lastItem.m_pageNum = endPage;
				lastItem.m_xPos = rotPageWidth - (int)lastWidth;
				lastItem.m_yPos = yPos;
				lastItem.m_width = (int)lastWidth;
				lastItem.m_height = height;
				lastItem.m_QxImage = Convert.FromBase64String(lastImage);

				CrossPageSealItem middleItem = null;
				int imageIndex = 0;
				if (pages > 2)
				{
					//如果不是2页
					//分割legth - 2个图片
					Image[] imgs = GetImagePartition(pages - 2, middleImage);
					if (m_acrossPageMinWidth > 5 && sliceWidth < m_acrossPageMinWidth)
					{
						sliceWidth = m_acrossPageMinWidth;
					}
					if (sliceWidth < 5)
					{
						sliceWidth = 5;
					}
					var sliceIndex = 0;
					for (int i = startPage + 1; i < endPage; i++)
					{
						rotPageWidth = GetRolPageWidth(i);
						middleItem = new CrossPageSealItem();
						middleItem.m_pageNum = i;
						middleItem.m_xPos = rotPageWidth - sliceWidth;
						middleItem.m_yPos = yPos;
						middleItem.m_width = sliceWidth;
						middleItem.m_height = height;
						if (sliceIndex < imgs.Length)
						{
							middleItem.m_QxImage = BMPToByte((Bitmap)imgs[sliceIndex]);
						}
						else
						{
							// This is an index into m_CrossPageSeallists, not into imgs. With
							// startPage 1, endPage 6 and two strips, page 4 gets (3%2)+1 = 2 (page
							// 3's item) and page 5 gets (4%2)+1 = 1 (page 2's item).
							imageIndex = (i - 1) % imgs.Length + 1;
							middleItem.m_imageRefIndex = imageIndex;
						}

						m_CrossPageSeallists.Add(middleItem);
						sliceIndex++;
					}
				}


				m_CrossPageSeallists.Add(lastItem);

				var crossPageInfos = new List<CrossPageInfo>();
				foreach (var info in m_CrossPageSeallists)
				{
					var crossPageInfo = new CrossPageInfo();
					if (info.m_QxImage == null)
					{
						// Entries without their own image borrow the bytes of the list item they
						// point to.
						crossPageInfo.m_image = m_CrossPageSeallists[info.m_imageRefIndex].m_QxImage;
					}
					else
					{
						crossPageInfo.m_image = info.m_QxImage;
					}
					crossPageInfo.m_pageNum = info.m_pageNum;
					crossPageInfo.m_x = info.m_xPos;
					crossPageInfo.m_y = info.m_yPos;
					crossPageInfo.m_width = info.m_width;
					crossPageInfo.m_height = info.m_height;

					crossPageInfos.Add(crossPageInfo);
				}

				return crossPageInfos.ToArray();
			}
			catch (System.Exception e)
			{
				m_errorMsg = FormatErrorMsg.ErrorMsg(e.Message);
				return null;
			}
			finally
			{
				// Clearing here, even after an exception, leaves the shared list empty once each
				// call ends.
				m_CrossPageSeallists.Clear();
			}
		}

		/// <summary>
		/// Clears both the hash map and the item list, unlike ClearDisposablePageSealInfo, which
		/// clears only the list.
		/// </summary>
		private void ResetDisposableSealInfo()
		{
			m_DisposableSealHasRefMap.Clear();
			m_DisposableSeallists.Clear();
		}

		/// <summary>
		/// Looks up an earlier item by image hash and returns null when none is stored.
		/// </summary>
		private DisposableSealItem CheckDisposableSealRefMap(string hash)
		{
			if (m_DisposableSealHasRefMap.ContainsKey(hash))
			{
				return m_DisposableSealHasRefMap[hash];
			}

			return null;
		}

		/// <summary>
		/// Hashes the ASCII bytes of the base64 text, not the decoded image, so the same picture
		/// encoded differently gives a different hash.
		/// </summary>
		private string getSha256Encode(string sealImageBase64)
		{
			//*** 计算印章图片的SHA256值
			var sealBase64Bytes = Encoding.ASCII.GetBytes(sealImageBase64);
			var shaHash = new System.Security.Cryptography.SHA256CryptoServiceProvider().ComputeHash(sealBase64Bytes);
			return Utils.HexEncode(false, shaHash);
		}

		/// <summary>
		/// Queues one seal placement with its image hash; the hash map is not updated here.
		/// </summary>
		public void AddDisposablePageSealInfo(int page, int xPos, int yPos, int width, int height, String sealImageBase64)
		{
			DisposableSealItem item = new DisposableSealItem();
			item.m_pageNum = page;
			item.m_xPos = xPos;
			item.m_yPos = yPos;
			item.m_width = width;
			item.m_height = height;
			item.m_QxImage = sealImageBase64;
			item.m_imageHexSha256 = getSha256Encode(sealImageBase64);

			m_DisposableSeallists.Add(item);
		}

		public void ClearDisposablePageSealInfo()
		{
			m_DisposableSeallists.Clear();
		}



	}
}
