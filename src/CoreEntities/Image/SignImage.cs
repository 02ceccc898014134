namespace CoreEntities.Image
{
    /// <summary>Signature images; DoctorService imports its members statically.</summary>
    public static class SignImage
    {
    }
}
