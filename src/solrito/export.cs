namespace solrito
{
}
