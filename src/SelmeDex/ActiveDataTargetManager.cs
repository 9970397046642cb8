/*
 * Tracks which player, session and shot are currently selected, and keeps the three consistent
 * when any one of them changes. Each setter ignores a value equal to the current one. Otherwise it
 * updates its own field, adjusts the others by writing their backing fields directly, raises
 * OnActive with an OnActiveChangedArgs snapshot, and then raises PropertyChanged for the property
 * that was set and no other. Because the dependent fields bypass their setters, a session changed
 * through ActivePlayer or ActiveShot raises no separate event. Listeners should therefore read the
 * full state from the OnActive args or from the getters, and use TriggeredBy to tell which setter
 * fired.
 */
using SelmeDex.Models;
using System;
using System.ComponentModel;
using System.Linq;

namespace SelmeDex
{
    public class ActiveDataTargetManager<TSessionModel, TShotModel> : INotifyPropertyChanged where TSessionModel : Session<TSessionModel, TShotModel>, new()
                                                                              where TShotModel : Shot<TSessionModel, TShotModel>, new() {
        /// <summary>
        /// Handlers receive a single args object instead of a sender and args pair.
        /// </summary>
        public delegate void OnActiveChanged(OnActiveChangedArgs<TSessionModel, TShotModel> args);
        public event OnActiveChanged OnActive;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ActiveDataTargetManager() {
        }

        /// <summary>
        /// These backing fields are shared by all three setters. Because they are protected, a
        /// subclass writing them directly raises no events.
        /// </summary>
        protected TSessionModel _activeSession;
        protected TShotModel _activeShot;
        protected FsxLivePlayer<TSessionModel, TShotModel> _activePlayer;

        /// <summary>
        /// Selecting a session makes its last shot active. When the session is null or has no
        /// shots, the shot is cleared. The active player is left unchanged.
        /// </summary>
        public virtual TSessionModel ActiveSession {
            get { return _activeSession; }
            set {
                if (_activeSession != value) {
                    _activeSession = value;
                    // Reads through the getter, which at this point already returns the newly
                    // assigned session.
                    if (ActiveSession != null && ActiveSession.Shots.Count > 0) {
                        _activeShot = ActiveSession.Shots.Last();
                    } else {
                        _activeShot = null;
                    }

                    // Args built here leave ActivePlayer null, so handlers see no player even when
                    // one is active.
                    OnActive?.Invoke(new OnActiveChangedArgs<TSessionModel, TShotModel>(_activeSession, _activeShot, typeof(TSessionModel)));
                    OnPropertyChanged("ActiveSession");
                }

            }
        }

        /// <summary>
        /// Selecting a shot also selects its session when none is active or when the active session
        /// has a different Id. Because Ids are compared, a different session object with the same
        /// Id is kept. Setting null clears only the shot.
        /// </summary>
        public virtual TShotModel ActiveShot {
            get { return _activeShot; }
            set {
                if (_activeShot != value) {
                    _activeShot = value;
                    if (value is TShotModel && value != null) {
                        if (_activeSession == null || _activeSession.Id != value.session.Id) {
                            _activeSession = value.session;
                        }
                    }

                    OnActive?.Invoke(new OnActiveChangedArgs<TSessionModel, TShotModel>(_activeSession, _activeShot, typeof(TShotModel)));
                    OnPropertyChanged("ActiveShot");
                }
            }
        }

        /// <summary>
        /// Selecting a player jumps to its latest data. For example, a player with three sessions
        /// whose last session has two shots leaves the third session and its second shot active. A
        /// player with no sessions clears both, and setting null leaves the session and shot as
        /// they were.
        /// </summary>
        public virtual FsxLivePlayer<TSessionModel, TShotModel> ActivePlayer {
            get { return _activePlayer; }
            set {
                if (_activePlayer != value) {
                    _activePlayer = value;
                    if (value != null) {
                        if (_activePlayer.Sessions.Count > 0) {
                            _activeSession = _activePlayer.Sessions.Last();
                            if (_activeSession.Shots.Count > 0) {
                                _activeShot = _activeSession.Shots.Last();
                            } else {
                                _activeShot = null;
                            }
                        } else {
                            _activeSession = null;
                            _activeShot = null;
                        }
                    }

                    // Only this path fills in ActivePlayer in the args.
                    OnActive?.Invoke(new OnActiveChangedArgs<TSessionModel, TShotModel>(_activePlayer, _activeSession, _activeShot, typeof(FsxLivePlayer<TSessionModel, TShotModel>)));
                    OnPropertyChanged("ActivePlayer");
                }
            }
        }
    }

    /// <summary>
    /// Holds a snapshot of the active selection that is passed to OnActive handlers. Fields that
    /// the chosen constructor does not set stay null.
    /// </summary>
    public class OnActiveChangedArgs<TSessionModel, TShotModel> where TSessionModel : Session<TSessionModel, TShotModel>, new()
                                                                where TShotModel : Shot<TSessionModel, TShotModel>, new() {
        public TShotModel ActiveShot;
        public TSessionModel ActiveSession;
        public FsxLivePlayer<TSessionModel,TShotModel> ActivePlayer;
        public Type TriggeredBy;

        /// <summary>
        /// Copies all four fields from another instance.
        /// </summary>
        public OnActiveChangedArgs(OnActiveChangedArgs<TSessionModel, TShotModel> args) {
            ActiveShot = args.ActiveShot;
            ActiveSession = args.ActiveSession;
            ActivePlayer = args.ActivePlayer;
            TriggeredBy = args.TriggeredBy;
        }

        public OnActiveChangedArgs(TShotModel shot) {
            ActiveShot = shot;
        }

        public OnActiveChangedArgs(TSessionModel session) {
            ActiveSession = session;
        }

        public OnActiveChangedArgs(TSessionModel session, TShotModel shot, Type triggeredBy) {
            ActiveSession = session;
            ActiveShot = shot;
            TriggeredBy = triggeredBy;
        }

        public OnActiveChangedArgs(FsxLivePlayer<TSessionModel,TShotModel> activePlayer, TSessionModel activeSession, TShotModel activeShot, Type triggeredBy) {
            ActivePlayer = activePlayer;
            ActiveSession = activeSession;
            ActiveShot = activeShot;
            TriggeredBy = triggeredBy;
        }
    }
}
