/*
 * Carries the settings the network manager uses: server address and port, game and company ids,
 * client version, version check mode and part count, an update server address and a VIP list.
 * Values come either from individual arguments or from a string array read by position. Clone
 * gives a copy whose VIP list is separate from the original's. Only ServerAddress and Vips can
 * change after construction.
 */
using System;
using System.Collections.Generic;


namespace UCUpdater
{
    public class UpdaterInfo : ICloneable
    {
        private string mServerAddress;
        private int mPortNumber;

        private string mGameID;
        private uint mCompanyID;

        private string mClientVersion;
        /// <summary>
        /// Read by the network manager's version check: 1 compares parts as strings, 2 compares
        /// them as numbers, and any other value skips the comparison.
        /// </summary>
        private int mVersionCheckEnable;
        /// <summary>
        /// Number of leading dot-separated version parts that the check compares.
        /// </summary>
        private int mVersionCheckSequence;

        private string mUpdateSrvAddr;

        private uint mVipNum;
        /// <summary>
        /// Null from the argument constructor; a list from the array constructor, which is empty
        /// when the array has exactly nine entries.
        /// </summary>
        private List<string> mVips = null;

        public UpdaterInfo(string _addr, int _port, string _gameID, uint _companyID, string _client_version, int _version_check_enable, int _version_check_sequence, string _updateSrvAddr)
        {
            mServerAddress = _addr;
            mPortNumber = _port;
            mGameID = _gameID;
            mCompanyID = _companyID;
            mClientVersion = _client_version;
            mVersionCheckEnable = _version_check_enable;
            mVersionCheckSequence = _version_check_sequence;
            mUpdateSrvAddr = _updateSrvAddr;
            mVipNum = 0;
            mVips = null;
        }

        /// <summary>
        /// Reads by position: 0 address, 1 port, 2 company id, 3 game id, 4 client version, 5 check
        /// mode, 6 part count, 7 update server address, 8 VIP count, and from 9 on the VIP entries.
        /// At least nine entries are needed, and a non-numeric value in a parsed slot makes
        /// int.Parse or uint.Parse throw. The stored VIP count is taken as given, not counted from
        /// the entries that follow.
        /// </summary>
        public UpdaterInfo(string[] info)
        {
            mServerAddress = info[0];
            mPortNumber = int.Parse(info[1]);
            mGameID = info[3];
            mCompanyID = uint.Parse(info[2]);

            mClientVersion = info[4];
            mVersionCheckEnable = int.Parse(info[5]);
            mVersionCheckSequence = int.Parse(info[6]);

            mUpdateSrvAddr = info[7];

            mVipNum = uint.Parse(info[8]);
            mVips = new List<string>();
            for (int i = 9; i < info.Length; ++i)
                mVips.Add(info[i]);
        }

        public object Clone()
        {
            UpdaterInfo obj = new UpdaterInfo(ServerAddress, PortNumber, GameID, CompanyID, ClientVersion, VersionCheckEnable, VersionCheckSequence, UpdateSrvAddress);
            if (mVips != null)
            {
                // The copy's count is the list's actual size rather than the stored VIP count; a
                // copy of an instance with no list keeps count 0 and a null list.
                obj.mVipNum = (uint)mVips.Count;
                obj.mVips = new List<string>(mVips);
            }

            return obj;
        }

        public string ServerAddress
        {
            get
            {
                return mServerAddress;
            }
            set 
            {
                mServerAddress = value;
            }
        }

        public int PortNumber
        {
            get
            {
                return mPortNumber;
            }
        }

        public string GameID
        {
            get
            {
                return mGameID;
            }
        }

        public uint CompanyID
        {
            get
            {
                return mCompanyID;
            }
        }

        public string ClientVersion 
        {
            get
            {
                return mClientVersion;
            }
        }

        public int VersionCheckEnable 
        {
            get
            {
                return mVersionCheckEnable;
            }
        }

        public int VersionCheckSequence
        {
            get
            {
                return mVersionCheckSequence;
            }
        }

        public string UpdateSrvAddress
        {
            get
            {
                return mUpdateSrvAddr;
            }
        }

        public uint VipNum
        {
            get
            {
                return mVipNum;
            }
        }

        public List<string> Vips
        {
            get
            {
                return mVips;
            }

            // Does not change VipNum, so after a set, VipNum and Vips.Count can differ.
            set
            {
                mVips = value;
            }
        }
    }
}
