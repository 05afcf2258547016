/*
 * Wraps a file's bytes as an IStorageObject whose Data is a read-only stream over those bytes,
 * created on first access.
 */
using Carbon.Online.Storage;
using System;
using System.IO;

namespace Systems.Online.Epic.Storage
{
    internal class EpicStorageObject : IStorageObject
    {
        /// <summary>
        /// Its contents are never read: the stream built over it uses a count of 0, so missing data
        /// gives an empty stream.
        /// </summary>
        private static readonly byte[] kEmptyByteArray = new byte[1];

        private string mId;
        private byte[] mData;
        private string mFilename;

        private MemoryStream mMemoryStream;

        public string Id
        {
            get { return mId; }
            set { mId = value; }
        }

        public string Filename
        {
            get { return mFilename; }
            set { mFilename = value; }
        }

        public Stream Data
        {
            get
            {
                return ValidateStream();
            }
        }

        public EpicStorageObject()
        {
            mId = String.Empty;
            mFilename = String.Empty;
            mMemoryStream = null;
            mData = null;
        }

        public EpicStorageObject(string objectId, string filename, byte[] data)
        {
            mId = objectId;
            mFilename = filename;
            mMemoryStream = null;
            mData = null;
            mData = data;
        }

        /// <summary>
        /// Built once and then reused, so every caller of Data shares one stream and its position.
        /// With null data it is an empty, non-writable stream.
        /// </summary>
        private MemoryStream ValidateStream()
        {
            if (mMemoryStream == null)
            {
                mMemoryStream = mData != null ?
                    new MemoryStream(mData, false) :
                    new MemoryStream(kEmptyByteArray, 0, 0, false);
            }
            return mMemoryStream;
        }
    }
}
