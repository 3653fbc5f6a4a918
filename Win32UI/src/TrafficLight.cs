/*
 * Shows one of four status images on a tool strip label. The constructor stores the label and the
 * images, and each Show method sets the label's Image to the matching stored image, so the most
 * recent call decides what is shown.
 */
namespace Win32UI
{
    using System.Drawing;
    using System.Windows.Forms;

    public class TrafficLight
    {
        public ToolStripLabel Label;

        /// <summary>
        /// These fields are public, but changing one after a Show call does not update the label
        /// until the next Show call reads it.
        /// </summary>
        public Image GreenImage;
        public Image YellowImage;
        public Image RedImage;
        public Image WarningImage;

        public TrafficLight(
            ToolStripLabel label,
            Image greenImage,
            Image yellowImage,
            Image redImage,
            Image warningImage
            ) {
            this.Label = label;

            this.GreenImage = greenImage;
            this.YellowImage = yellowImage;
            this.RedImage = redImage;
            this.WarningImage = warningImage;
        }

        public void ShowGreen() {
            this.Label.Image = this.GreenImage;
        }

        public void ShowYellow()
        {
            this.Label.Image = this.YellowImage;
        }

        public void ShowRed()
        {
            this.Label.Image = this.RedImage;
        }

        public void ShowWarning()
        {
            this.Label.Image = this.WarningImage;
        }
    }
}
