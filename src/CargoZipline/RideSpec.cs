namespace CargoZipline
{
    // The host's ride settings, sent with each ride so that every player moves a rider alike.
    internal struct RideSpec
    {
        public float TopSpeed, CrankSpeed, Gravity, Grace;
    }
}
