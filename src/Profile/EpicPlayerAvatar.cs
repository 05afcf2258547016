/*
 * Avatar with no image: raw data is an empty array, width and height stay zero, the asset
 * descriptor is empty, IsVaid reports false and Load reports failure for any handle.
 */
using Carbon.Online.Profile;

namespace Systems.Online.Epic.Profile
{
    public class EpicPlayerAvatar : IPlayerAvatar
    {
        const int kNumBytesPerPixel = 4; // RGBA
        byte[] mData;
        int mWidth;
        int mHeight;

        public int Width { get { return mWidth; } }
        public int Height { get { return mHeight; } }
        public byte[] RawData { get { return mData; } }

        public string AssetDescriptor { get { return string.Empty; } }

        public bool IsVaid {get{ return false; }}

        public EpicPlayerAvatar()
        {
            mData = new byte[0];
        }

        public bool Load(int avatarHandle)
        {
            return false;
        }
    }
}
