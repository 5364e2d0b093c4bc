// Stand-in for Unity's renderer (Texture2D, RenderTexture, GL, Graphics, ScreenCapture): nothing is
// drawn, but EncodeToPNG and CaptureScreenshot write a real blank PNG of the right size.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine {
	public enum TextureFormat { RGB24 }

	public class Texture : Object {
		public int width, height;
	}

	public class Texture2D : Texture {
		public Texture2D (int width, int height) {
			this.width = width;
			this.height = height;
		}

		public Texture2D (int width, int height, TextureFormat format, bool mipChain) : this (width, height) {
		}

		/// <summary>
		/// Copies nothing; Unity reads pixels from the active render target into the texture here.
		/// </summary>
		public void ReadPixels (Rect source, int destX, int destY) {
		}

		/// <summary>A black RGB image of this size.</summary>
		public byte[] EncodeToPNG () {
			MemoryStream pixels = new MemoryStream ();
			using (ZLibStream z = new ZLibStream (pixels, CompressionLevel.Fastest, true)) {
				byte[] line = new byte[1 + width * 3];
				for (int y = 0; y < height; y++) {
					z.Write (line);
				}
			}
			byte[] header = new byte[13];
			BinaryPrimitives.WriteInt32BigEndian (header, width);
			BinaryPrimitives.WriteInt32BigEndian (header.AsSpan (4), height);
			header[8] = 8;
			header[9] = 2;
			MemoryStream png = new MemoryStream ();
			png.Write (new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
			Chunk (png, "IHDR", header);
			Chunk (png, "IDAT", pixels.ToArray ());
			Chunk (png, "IEND", new byte[0]);
			return png.ToArray ();
		}

		static void Chunk (Stream png, string type, byte[] data) {
			byte[] chunk = new byte[data.Length + 12];
			BinaryPrimitives.WriteInt32BigEndian (chunk, data.Length);
			Encoding.ASCII.GetBytes (type, 0, 4, chunk, 4);
			data.CopyTo (chunk, 8);
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < chunk.Length - 4; i++) {
				crc ^= chunk[i];
				for (int k = 0; k < 8; k++) {
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
				}
			}
			BinaryPrimitives.WriteUInt32BigEndian (chunk.AsSpan (chunk.Length - 4), ~crc);
			png.Write (chunk);
		}
	}

	public class RenderTexture : Texture {
		public static RenderTexture active;

		public static RenderTexture GetTemporary (int width, int height, int depthBuffer) {
			return new RenderTexture { width = width, height = height };
		}

		/// <summary>
		/// Frees nothing; Unity returns the texture to its pool.
		/// </summary>
		public static void ReleaseTemporary (RenderTexture temp) {
		}
	}

	public static class GL {
		public static void PushMatrix () {
		}

		public static void PopMatrix () {
		}

		public static void LoadPixelMatrix (float left, float right, float bottom, float top) {
		}
	}

	public static class Graphics {
		public static void DrawTexture (Rect screenRect, Texture texture) {
		}

		public static void DrawTexture (Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder) {
		}
	}

	public static class ScreenCapture {
		/// <summary>Writes the screen, blank, into persistentDataPath.</summary>
		public static void CaptureScreenshot (string filename) {
			// Written at once; Unity writes the capture at the end of the frame.
			File.WriteAllBytes (Path.Combine (Application.persistentDataPath, filename), new Texture2D (Screen.width, Screen.height).EncodeToPNG ());
		}
	}
}
