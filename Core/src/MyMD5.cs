/*
 * Computes standard MD5 by forwarding HashAlgorithm's block calls to an inner MD5 instance, so it
 * can be used wherever a HashAlgorithm is accepted.
 */
using System.Security.Cryptography;

namespace Core
{
    /// <summary>
    /// Standard MD5, as a HashAlgorithm: ComputeHash on bytes or a stream.
    /// </summary>
    public class MyMD5 : HashAlgorithm
    {
        private readonly MD5 _md5 = MD5.Create();

        public MyMD5()
        {
            // 128 bits, the size of the 16-byte digest that HashFinal returns.
            HashSizeValue = 128;
        }

        public override void Initialize()
        {
            _md5.Initialize();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // A null output buffer makes TransformBlock update the digest without copying the
            // input anywhere.
            _md5.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            // An empty final block completes the digest, since all the data has already arrived
            // through HashCore.
            _md5.TransformFinalBlock(new byte[0], 0, 0);
            return _md5.Hash;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _md5.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
