namespace TalmeVio
{
    /// <summary>
    /// Horizontal alignment of the background text (SetBackGroundTextHorizontalAlignment: left,
    /// centre, right). The default 0 is none of them and is centred.
    /// </summary>
    enum TEXT_ALIGN
    {
        TEXT_ALIGN_LEFT = 1,
        TEXT_ALIGN_CENTER = 2,
        TEXT_ALIGN_RIGHT = 3
    }
}
