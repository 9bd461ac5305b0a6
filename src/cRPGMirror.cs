/*
 * Tracks a mirror address and its attempts left: a failure uses one of two, a success restores
 * both, and it stays valid while any remain.
 */
namespace cRPGLauncher
{
	public class cRPGMirror
	{
		private string _address;
		private int _tries;

		public cRPGMirror(string address)
		{
			_address = address;
			_tries = 2;
		}

		public void Succeeded()
		{
			_tries = 2;
		}

		public void Failed()
		{
			_tries--;
		}

		public override string ToString()
		{
			return _address;
		}

		public string Address { get { return _address; } }
		public int Tries { get { return _tries; } }

		public bool IsValid { get { return _tries > 0; } }
	}
}
