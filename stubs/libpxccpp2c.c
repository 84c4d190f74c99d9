/* Stand-in for the RealSense SDK's native helper libpxccpp2c, which is not on these machines:
   only the call that src/ makes. */

/* Turns each pixel from ARGB to ABGR: R and B trade places, G and A stay, so the camera's bytes
   B, G, R, A land as R, G, B, A. */
void PXCMImage_ImageData_EndianSwap(const unsigned char *src, int spitch, unsigned char *dst, int dpitch, int width, int height)
{
    for (int y = 0; y < height; y++)
    {
        const unsigned char *s = src + (long)y * spitch;
        unsigned char *d = dst + (long)y * dpitch;
        for (int x = 0; x < width; x++, s += 4, d += 4)
        {
            d[0] = s[2];
            d[1] = s[1];
            d[2] = s[0];
            d[3] = s[3];
        }
    }
}
