namespace F2MWatchDog
{
}
