/*
 * Holds seven descriptive values for one device and gives it value semantics. The constructor
 * copies its arguments into the public fields by position, Equals compares all seven fields, and
 * GetHashCode combines all seven, so equal instances hash alike.
 */
namespace App.Crypto.Support
{
    internal class DeviceInfo
    {
        public int Position;
        public string Name;
        public string Location;
        public bool IsActive;
        public string Model;
        public string Kind;
        public string SerialNumber;

        /// <summary>
        /// Arguments map by position, not by name: letter fills Position, drive fills Name, path
        /// fills Location, temp fills IsActive, label fills Model, fs fills Kind and sn fills
        /// SerialNumber.
        /// </summary>
        public DeviceInfo(int letter, string drive, string path, bool temp, string label, string fs, string sn)
        {
            Position = letter;
            Name = drive;
            Location = path;
            IsActive = temp;
            Model = label;
            Kind = fs;
            SerialNumber = sn;
        }

        public override string ToString()
        {
            // For Position 2, Model "X", Kind "Y", SerialNumber "Z" and Location "L" this gives
            // "2: X(Y, s/n: Z, L)"; Name and IsActive are left out.
            return Position + ": " + Model + "(" + Kind + ", s/n: " + SerialNumber + ", " + Location + ")";
        }

        public override bool Equals(object obj)
        {
            DeviceInfo item = obj as DeviceInfo;
            // A null argument or any object that is not a DeviceInfo yields false.
            if (item == null)
            {
                return false;
            }

            return Position == item.Position &&
                Name == item.Name && 
                Location == item.Location &&
                IsActive == item.IsActive &&
                Model == item.Model &&
                Kind == item.Kind &&
                SerialNumber == item.SerialNumber;
        }

        public override int GetHashCode()
        {
            return Position.GetHashCode() ^ Name.GetHashCode() ^ Location.GetHashCode() ^ IsActive.GetHashCode() ^ Model.GetHashCode() ^ Kind.GetHashCode() ^ SerialNumber.GetHashCode();
        }
    }
}
