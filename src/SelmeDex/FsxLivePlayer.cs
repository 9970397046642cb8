/*
 * Describes a player account as an SQLite table row that UI code can also observe. Scalar
 * properties map to columns, and ID is assigned by the database on insert. Info and Licenses are
 * stored in the string columns InfoBlobbed and LicensesBlobbed, named by their TextBlob
 * attributes. Sessions is a one-to-many relationship with every cascade operation. PlayerName and
 * Licenses are the only properties that raise PropertyChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SelmeDex.Models;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions;
using SQLiteNetExtensions.Attributes;

namespace SelmeDex
{
    [Preserve]
    public class FsxLivePlayer<TSessionModel, TShotModel> : INotifyPropertyChanged where TSessionModel : Session<TSessionModel, TShotModel>, new()
                                                                                   where TShotModel : Shot<TSessionModel, TShotModel>, new() {
        /// <summary>
        /// Backing store for PlayerName. It starts out null.
        /// </summary>
        string _playerName { get; set; }

        [Preserve]
        public string AuthToken { get; set; }

        [Preserve]
        public string FSXLiveUsername { get; set; }


        [Preserve,PrimaryKey,AutoIncrement]
        public int ID { get; set; }

        [Preserve]
        public bool IsOnlineAccount { get; set; }

        [Preserve]
        public byte[] Password { get; set; }

        [Preserve]
        public int SessionsCount { get; set; }

        [TextBlob("InfoBlobbed"), Preserve]
        public GetInfoResponse Info { get; set; }

        public string PlayerName {
            get { return _playerName; }
            set {
                _playerName = value;
                OnPropertyChanged(nameof(PlayerName));
            }
        }

        [Preserve]
        public string InfoBlobbed { get; set; }

        /// <summary>
        /// Assigning a new list raises a notification, but adding items to the current list does
        /// not.
        /// </summary>
        [TextBlob(nameof(LicensesBlobbed))]
        public List<string> Licenses {
            get { return _licenses; }
            set {
                _licenses = value;
                OnPropertyChanged(nameof(Licenses));
            }
        }

        /// <summary>
        /// New players default to being remembered.
        /// </summary>
        [Preserve]
        public bool RememberMe { get; set; } = true;


        /// <summary>
        /// New players default to right-handed.
        /// </summary>
        [Preserve]
        public bool RightHanded { get; set; } = true;

        [Preserve]
        public string LicensesBlobbed { get; set; }

        /// <summary>
        /// Starts as an empty collection, so code such as ActiveDataTargetManager can read
        /// Sessions.Count on a newly built player without a null check.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All), Preserve]
        public ObservableCollection<TSessionModel> Sessions { get; set; } = new ObservableCollection<TSessionModel>();

        List<string> _licenses { get; set; } = new List<string>();

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
