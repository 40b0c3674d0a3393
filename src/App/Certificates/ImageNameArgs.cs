/*
 * Event data holding one image name, visible only inside the assembly.
 */
namespace App.Certificates {
using System;

public class ImageNameArgs : EventArgs {
	internal string ImageName;
}
}
