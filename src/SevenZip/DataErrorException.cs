/*
 * Defines two ApplicationException types with fixed messages, one for bad data and one for invalid
 * parameters.
 */
using System;

namespace SevenZip
{
    /// <summary>
    /// DataErrorの時のエラーハンドル用クラス
    /// </summary>
    class DataErrorException : ApplicationException
    {
        public DataErrorException() : base("Data Error") { }
    }
	/// <summary>
    /// パラメータでのエラーハンドル用クラス
	/// </summary>
    class InvalidParamException : ApplicationException
    {
        public InvalidParamException() : base("Invalid Parameter") { }
    }
}
