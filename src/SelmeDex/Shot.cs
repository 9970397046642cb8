/*
 * The shared base for an app's shot model, mapped by sqlite-net to one table. The app derives its
 * own class and supplies the key to its session.
 */
using SelmeDex.Models;
using SQLite;
using System;
using SQLiteNetExtensions.Attributes;

namespace SelmeDex
{
    /// <summary>
    /// One row per shot. Id is the local key assigned by SQLite; ShotID and UserID hold the
    /// server's identifiers.
    /// </summary>
    public class Shot<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        [PrimaryKey, AutoIncrement, Preserve]
        public int Id { get; set; }

        /// <summary>
        /// The base property is ignored and carries no [ForeignKey]. A model class overrides it
        /// with [ForeignKey] naming its session type, as RangeShot does, so the relationship code
        /// can find the key.
        /// </summary>
        [Ignore]
        public virtual int SessionForeignKey { get; set; }

        [ManyToOne]
        public TSessionModel session { get; set; }

        [Preserve]
        public int ShotID { get; set; }

        [Preserve]
        public int UserID { get; set; }

        [Preserve]
        public string ClubTypeID { get; set; }

        [Preserve]
        public string BallTypeID { get; set; }

        [Preserve]
        public string ClubName { get; set; }

        [Preserve]
        public string BallName { get; set; }

        [Preserve]
        public DateTime Created { get; set; }

        /// <summary>
        /// The object lives only in memory. The relationship code serializes it into BallDataJson
        /// before a row is written and reads it back from there after a read, so the JSON property
        /// is the stored column; the same holds for ClubData and PuttBallData.
        /// </summary>
        [TextBlob(nameof(BallDataJson))]
        public BallData BallData { get; set; }

        [Preserve]
        public string BallDataJson { get; set; }

        [TextBlob(nameof(ClubDataJson))]
        public ClubData ClubData { get; set; }

        [Preserve]
        public string ClubDataJson { get; set; }

        [TextBlob(nameof(PuttBallDataJson))]
        public PuttBallData PuttBallData { get; set; }

        [Preserve]
        public string PuttBallDataJson { get; set; }
    }
}
