
namespace UCUpdater.Lip
{
    /// <summary>
    /// 送られたパケットを分解した時のベース/送るパケットを分解する時のベース
    /// </summary>
    internal class PacketPack
    {
        /// <summary>
        /// commandをgetする
        /// </summary>
        public ushort Command
        {
            get;
            set;
        }
        public object Data
        {
            get;
            set;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PacketPack()
        {

        }
        /// <summary>
        /// PacketPack作成
        /// </summary>
        /// <param name="_command">暗号化されたcommand</param>
        /// <param name="_data">パケットの中身</param>
        /// <returns></returns>
        public static PacketPack Factory(ushort _command, object _data )
		{
			// Only fills the two properties; the command is stored as given, with no encoding or
			// check here.
			return new PacketPack(){Command =  _command, Data= _data};
		}

    }
}
