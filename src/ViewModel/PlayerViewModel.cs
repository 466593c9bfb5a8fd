/*
 * Wraps a Player for binding and tolerates a null player: PlayerID then reads -1, Name reads
 * empty, and both setters do nothing. Image is formatted from ServiceLocations' ImageFormat with
 * the ID when the wrapper is built, and again whenever the ID is changed.
 */
using ObriNor.Model;
using ObriNor.Model.Services;

namespace ObriNor.ViewModel
{
    public class PlayerViewModel
    {
        Player _player;

        public PlayerViewModel(Player player)
        {
            _player = player;

            Image = string.Format(ServiceLocations.Instance.ImageFormat, PlayerID);
        }

        public int PlayerID
        {
            get
            {
                return _player != null ? _player.PlayerID : -1;
            }
            set
            {
                if (_player != null)
                {
                    _player.PlayerID = value;
                    Image = string.Format(ServiceLocations.Instance.ImageFormat, _player.PlayerID);                    
                }
            }
        }        

        public string Name
        {
            get
            {
                return _player != null ? _player.Name : string.Empty;
            }
            set
            {
                if (_player != null)
                    _player.Name = value;
            }
        }

        public string Image { get; private set; }
       
        /// <summary>
        /// Equality and hashing both use only PlayerID, so two wrappers of the same player match,
        /// and so do two wrappers of null players, since both read -1.
        /// </summary>
        public override int GetHashCode()
        {
            return PlayerID;
        }

        public override bool Equals(object obj)
        {         
            if (obj == null)
                return false;
            if (obj == this)
                return true;

            return obj is PlayerViewModel && PlayerID == ((PlayerViewModel)obj).PlayerID;
        }
    }
}
