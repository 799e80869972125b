// Stand-in for the guide camera capture, which is not here. Each call of star gives the guide
// star's place on the next frame of a 640 x 480 camera: the frame centre plus a small periodic
// wander, as a mount's periodic error moves it.
using System;
using System.Drawing;

namespace DirectShow
{
	public class Capture
	{
		private int frame;

		public int videoWidth
		{
			get { return 640; }
		}

		public int videoHeight
		{
			get { return 480; }
		}

		public PointF star()
		{
			frame++;
			double phase = frame * 2 * Math.PI / 60;
			return new PointF((float)(videoWidth / 2 + 2.0 * Math.Sin(phase)),
				(float)(videoHeight / 2 + 1.0 * Math.Sin(phase * 2)));
		}
	}
}
