// Stand-in for UnityEngine.ImageConversion (Unity's image conversion module): LoadImage decodes
// PNG or JPG bytes with StbImageSharp into the texture, resizing it to the image.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(img.Width, img.Height, TextureFormat.RGBA32);
            tex.LoadRawTextureData(img.Data);
            return true;
        }
    }
}
