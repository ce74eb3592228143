namespace selletia.Signer.Models
{
    /// <summary>
    /// A visible signature on a PDF page: DigitalSignaturePage counts from 0 in a request; places
    /// and sizes are in the page's units of PageWidth x PageHeight.
    /// </summary>
    public class SignatureRectangle
    {
        public int DigitalSignaturePage { get; set; }
        public float XLocation { get; set; }
        public float YLocation { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float WidthActual { get; set; }
        public float HeightActual { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        public float Rotation { get; set; }
        public float FontSize1 { get; set; }
        public float FontSize2 { get; set; }
        public string ImageBase64BG { get; set; }
        public string TokenInfo { get; set; }
        public string SignType { get; set; }
        public string FileName { get; set; }
        public string FlagTokenInfo { get; set; }
        public SignDes FullName { get; set; }
        public SignDes Position { get; set; }
        public SignDes WorkUnit { get; set; }
        public SignDes Email { get; set; }
        public SignDes TimeOfSigning { get; set; }
    }
}
