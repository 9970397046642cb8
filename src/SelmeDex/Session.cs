/*
 * Base model for a practice session that is stored in SQLite and also exchanged as JSON. It is
 * generic over its own subtype and its shot subtype so that SQLiteNetExtensions can map the Shots
 * one-to-many relation. Id is the local auto-increment key and SessionGUID is the remote
 * identifier. NeedToUpload flags local rows that have not been sent yet, and Name raises
 * PropertyChanged for data binding.
 */
using SelmeDex.Models;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using SQLiteNetExtensions.Attributes;

namespace SelmeDex
{
    public class Session<TSessionModel, TShotModel> : INotifyPropertyChanged
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        #region SQLite Interface

        [PrimaryKey, AutoIncrement, Preserve]
        public int Id { get; set; }

        /// <summary>
        /// Defaults to an empty string, so Name is never null on a new instance unless it is
        /// assigned null.
        /// </summary>
        private string _name = "";

        #endregion SQLite Interface

        #region JSON Interface

        public Session()
        {
        }

        public Session(string name)
        {
            Name = name;
        }

        [Preserve]
        public int SessionId { get; set; }

        [Preserve]
        public string SessionGUID { get; set; }

        [Preserve]
        public bool Starred { get; set; }

        [Preserve]
        public int ShotCount { get; set; }

        /// <summary>
        /// [Ignore] keeps this out of the session table; it is virtual so subclasses can redeclare
        /// it.
        /// </summary>
        [Ignore]
        public virtual int PlayerForeignKey { get; set; }

		[Preserve]
		public String PlayerID { get; set; }

		[Preserve]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                // Raised on every assignment, even when the value does not change.
                OnPropertyChanged("Name");
            }
        }

        [Preserve]
        public string Created { get; set; }

        #endregion JSON Interface

        #region Local Data
        [Preserve]
        public bool NeedToUpload { get; set; }

		#endregion Local Data

        /// <summary>
        /// Cascading all operations makes the WithChildren reads, inserts and updates include
        /// shots, and the collection starts empty rather than null.
        /// </summary>
        [Preserve]
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public ObservableCollection<TShotModel> Shots { get; set; } = new ObservableCollection<TShotModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
