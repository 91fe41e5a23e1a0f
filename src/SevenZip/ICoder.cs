using System;

namespace SevenZip
{
    /// <summary>
    /// The IWriteCoderProperties class is implemented by an encoding stream class.
    /// It provides methods for setting encoding properties (as used by the
    /// 7-zip utility).
    /// </summary>
    public interface IWriteCoderProperties
    {
        /// <summary>
        /// The encoder writes its settings into outStream so that a decoder can be configured from
        /// them later.
        /// </summary>
        void WriteCoderProperties(System.IO.Stream outStream);
    }

    /// <summary>
    /// The ISetDecoderProperties class is implemented by a decoding stream class.
    /// It provides methods for setting decoder properties (as used by the
    /// 7-zip utility).
    /// </summary>
    public interface ISetDecoderProperties
    {
        /// <summary>
        /// This takes the property bytes produced by WriteCoderProperties.
        /// </summary>
        void SetDecoderProperties(byte[] properties);
    }

    /// <summary>
    /// The ICodeProgress class is implemented by a calling class.
    /// It provides a method that can be used by an encoding (or decoding) stream
    /// to report the progress (as used by the 7-zip utility).
    /// </summary>
    public interface ICodeProgress
    {
        /// <summary>
        /// inSize and outSize are the byte counts processed so far on the input and output sides.
        /// </summary>
        void SetProgress(Int64 inSize, Int64 outSize);
    }

    /// <summary>
    /// The ISetCoderProperties class is implemented by a calling class.
    /// It provides a method that can be used by an encoding (or decoding) stream
    /// to set the encoding (or decoding) properties.
    /// </summary>
    public interface ISetCoderProperties
    {
        /// <summary>
        /// propIDs and properties are parallel arrays: each ID pairs with the value at the same
        /// index.
        /// </summary>
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    }
}
