/*
 * Static helpers for paths and files. They convert Windows separators to '/', split a '/' path
 * into folder and file name, or take a name's extension. They also write, delete and rename files,
 * list every file under a directory, and join several files into one. Paths built from a folder
 * and a name are concatenated directly, so folders are expected to end with a separator. The
 * directory listings pass each path through ReverseSlash, so the split helpers, which look only
 * for '/', can work on their results.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace UCUpdater.Lip
{
    /// <summary>
    /// ファイル操作のクラス
    /// </summary>
    internal static class FileHandler
    {
        /// <summary>
        /// 入力されたpathの"\\"を"/"に変換する
        /// </summary>
        /// <param name="_path"></param>
        /// <returns></returns>
        public static string ReverseSlash(string _path)
        {
            if (String.IsNullOrEmpty(_path))
                return null;

            // Splitting on '\\' and rejoining with '/' keeps empty pieces, so "a\\b\\c.txt"
            // becomes "a/b/c.txt" and "a\\" becomes "a/" once the extra trailing '/' is cut.
            string[] _tmp = _path.Split('\\');
            string _returnString = null;

            foreach (string _str in _tmp)
            {
                _returnString += _str + "/";
            }
            _returnString = _returnString.Substring(0, _returnString.Length - 1);
            return _returnString;
        }

        /// <summary>
        /// 途中までのpathと終点のfileまでのpathを分割する
        /// </summary>
        /// <param name="_path">取得したパス(途中まで)</param>
        /// <param name="_name">取得したパス(終点まで)</param>
        /// <param name="_source">分割するパス</param>
        /// <returns>成功or失敗</returns>
        public static bool SplitPathName(out string _path, out string _name, string _source)
        {
            _path = "";
            _name = "";
            if (string.IsNullOrEmpty(_source))
                return false;
            // The folder part keeps its trailing '/': "Zip/abc/data.zip" gives path "Zip/abc/" and
            // name "data.zip", while a source with no '/' gives a null path, the whole source as
            // name, and still returns true.
            int _index = _source.LastIndexOf('/');
            if (_index < 0)
            {
                _path = null;
                _name = _source;
            }
            else
            {
                // _index is incremented inside the first Substring call, so the second call starts
                // just after the '/'.
                _path = _source.Substring(0, _index += 1);
                _name = _source.Substring(_index, _source.Length - _index);
            }
            return true;
        }

        /// <summary>
        /// ファイル名から拡張子だけをとってくる
        /// </summary>
        /// <param name="_extFileName">格納する場所</param>
        /// <param name="_source">調べるファイル名</param>
        public static bool SplitExtFileName(out string _extFileName, string _source)
        {
            _extFileName = null;
            if (_source == null)
                return false;
            // Only the text after the last dot is returned, without the dot: "data.tar.gz" gives
            // "gz", a name ending in '.' gives an empty string, and no dot gives false with a null
            // result.
            int _index = _source.LastIndexOf('.');
            if (_index < 0)
                return false;
            _index += 1;
            _extFileName = _source.Substring(_index, _source.Length - _index);
            return true;
            
        }

        /// <summary>
        /// 新規にバイナリデータファイルを作成して書き込み
        /// </summary>
        /// <param name="_path">ファイルパス</param> 
        /// <param name="_fileName">ファイル名</param> 
        /// <param name="_array">書きこむ内容</param> 
        public static void CreateNewBinaryData(string _path, string _fileName, byte[] _array)
        {
            if (string.IsNullOrEmpty(_path) || string.IsNullOrEmpty(_fileName) || _array == null)
                return;
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
            else
            {
                DeleteBinaryData(_path, _fileName);
            }
            using (FileStream _stream = File.Create(_path + _fileName))
            {
                _stream.Write(_array, 0, _array.Length);
            }
        }

        /// <summary>
        /// 新規にバイナリデータファイルを作成して書き込み
        /// </summary>
        /// <param name="_path">ファイルパス</param> 
        /// <param name="_fileName">ファイル名</param> 
        /// <param name="_array">書きこむ内容</param> 
        public static void CreateNewBinaryData(string _path, string _fileName, byte[] _array, bool append)
        {
            if (string.IsNullOrEmpty(_path) || string.IsNullOrEmpty(_fileName) || _array == null)
                return;
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
            else
            {
                // With append set, an existing file is kept and the write below goes after its
                // current end; otherwise the old file is removed and the content starts a fresh
                // file.
                if (append == false)
                    DeleteBinaryData(_path, _fileName);
            }
            using (FileStream _stream = File.Open(_path + _fileName, FileMode.OpenOrCreate))
            {
                _stream.Position = _stream.Length;
                _stream.Write(_array, 0, _array.Length);
            }
        }

        /// <summary>
        /// バイナリデータファイルを削除
        /// </summary>
        /// <param name="_path">ファイルパス</param> 
        /// <param name="_fileName">ファイル名</param> 
        public static void DeleteBinaryData(string _path, string _fileName)
        {
            if (string.IsNullOrEmpty(_path) || string.IsNullOrEmpty(_fileName))
                return;
            // A missing file is not an error; the call then does nothing.
            if (File.Exists(_path + _fileName))
            {
                File.Delete(_path + _fileName);
            }
        }

        /// <summary>
        /// バイナリデータファイルを削除
        /// </summary>
        /// <param name="_fullPath">ファイルのフルパス</param> 
        public static void DeleteBinaryData(string _fullPath)
        {
            if (string.IsNullOrEmpty(_fullPath))
                return;
            if (File.Exists(_fullPath))
            {
                File.Delete(_fullPath);
            }
        }


        /// <summary>
        /// 指定したディレクトリ内の全ファイルのパスをGetする
        /// </summary>
        /// <param name="_rootDirectory">調べるディレクトリ名</param>
        /// <param name="_queue">調べたファイルの全リスト(queue型)</param>
        /// <returns></returns>
        public static Queue<string> TraverseDirectory(string _rootDirectory, Queue<string> _queue)
        {
            // A null or empty root, a null queue or a missing directory returns the queue as
            // given.
            if (string.IsNullOrEmpty(_rootDirectory) || _queue == null)
                return _queue;
            if (!Directory.Exists(_rootDirectory))
                return _queue;
            // Depth first: a directory's own files are queued before any of its subdirectories are
            // visited, and each path is converted to '/' separators.
            string[] _files = Directory.GetFiles(_rootDirectory);

            foreach (string _file in _files)
            {
                string _tmpPath = ReverseSlash(_file);
                if (!string.IsNullOrEmpty(_tmpPath))
                    _queue.Enqueue(_tmpPath);
            }
            string[] _directories = Directory.GetDirectories(_rootDirectory);

            foreach (string _directory in _directories)
            {
                _queue = TraverseDirectory(_directory, _queue);
            }
            return _queue;
        }

        /// <summary>
        /// 指定したディレクトリ内の全ファイルのパスをGetする
        /// </summary>
        /// <param name="_rootDirectory">調べるディレクトリ名</param>
        /// <param name="_list">調べたファイルの全リスト(list型)</param>
        /// <returns></returns>
        public static List<string> TraverseDirectory(string _rootDirectory,List<string> _list)
        {
            if (string.IsNullOrEmpty(_rootDirectory) || _list == null)
                return _list;
            if (!Directory.Exists(_rootDirectory))
                return _list;
            string[] _files = Directory.GetFiles(_rootDirectory);

            foreach (string _file in _files)
            {
                string _tmpPath = ReverseSlash(_file);
                if (!string.IsNullOrEmpty(_tmpPath))
                    _list.Add(_tmpPath);
            }
            string[] _directories = Directory.GetDirectories(_rootDirectory);

            foreach (string _directory in _directories)
            {
                _list = TraverseDirectory(_directory,_list);
            }
            // Besides listing, this overload deletes each directory that held no files and no
            // subdirectories when it was listed. The counts are taken before recursing, so a
            // folder whose only subfolders are empty loses those subfolders but is itself kept on
            // this pass; for example, with root/a/ empty, a is deleted and root is kept.
            if (_files.Length == 0 && _directories.Length == 0)
            {
                //ディレクトリの中身がなければディレクトリ削除
                Directory.Delete(_rootDirectory);
            }
            return _list;
        }

        /// <summary>
        /// 指定したファイルの名前を移動する
        /// </summary>
        /// <param name="sourceFileName">元のファイル名</param>
        /// <param name="destFileName">移動後のファイル名</param>
        public static void Rename(string sourceFileName, string destFileName)
        {
            if (string.IsNullOrEmpty(sourceFileName) || string.IsNullOrEmpty(destFileName))
                return;
            // File.Move fails when the destination exists, so any file already there is deleted
            // first; the source is moved, not copied.
            DeleteBinaryData(destFileName);
            File.Move(sourceFileName, destFileName);
        }

        /// <summary>
        /// 指定したファイルの内容をまとめた新規にファイルを作る
        /// </summary>
        /// <param name="outputFile">まとめたファイルの名前</param>
        /// <param name="inputFiles">まとめたいファイルリスト</param>
        /// <returns>成功or失敗</returns>
        public static bool ConcatenateFiles(string outputFile, params string[] inputFiles)
        {
            if (string.IsNullOrEmpty(outputFile) || inputFiles == null)
                return false;
            try
            {
                // FileMode.Create truncates an existing output; inputs are appended in array
                // order, null entries are skipped, and an empty array yields an empty file and
                // still returns true.
                using (FileStream _outStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    foreach (string _inputFile in inputFiles)
                    {
                        if (_inputFile == null)
                            continue;
                        using (FileStream _inStream = new FileStream(_inputFile, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            CopyStream(_inStream, _outStream);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught, which includes a missing input file: the message is
                // logged, false is returned, and any part already written stays in the output.
                // Other exceptions, such as UnauthorizedAccessException, propagate.
                if (e != null)
                {
                    if (string.IsNullOrEmpty(e.Message) == false)
                    {
                        DebugLog.Write("ConcatenateFiles Exception : " + e.Message);
                    }
                }
                return false;
            }
            return true;
        }
        private static void CopyStream(Stream input, Stream output)
        {
            if (input == null)
                return;
            // Copies in 8192-byte chunks until Read returns 0, writing only the count actually
            // read each time.
            byte[] _buffer = new byte[8192];
            int _count = 0;
            while ((_count = input.Read(_buffer, 0, _buffer.Length)) > 0)
            {
                output.Write(_buffer, 0, _count);
            }
        }
    }
} // UCUpdater.Lip
