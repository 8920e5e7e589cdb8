/*
 * Describes where published output goes, as a destination type paired with a location string, and
 * builds the matching IPublisher for it. ToString writes the same "TYPE:location" form that Parse
 * reads, so a destination can pass through text and back.
 */
namespace SelreLix
{
    public struct PublishDestination
    {
        public enum TYPE
        {
            LOCAL_FOLDER,
            AMAZON_S3,
        }

        public TYPE DestinationType;
        public string Location;

        public override string ToString()
        {
            return string.Format("{0}:{1}", DestinationType, Location);
        }

        public IPublisher CreatePublisher()
        {
            IPublisher publisher;
            switch(DestinationType)
            {
                case TYPE.LOCAL_FOLDER:
                    publisher = new LocalFolderPublisher(this.Location);
                    break;
                case TYPE.AMAZON_S3:
                    publisher = new AmazonS3Publisher(this.Location);
                    break;
                // Reached only by a TYPE value cast from an integer outside the declared members.
                default:
                    throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Invalid destination type!");
            }
            return publisher;
        }

        public static PublishDestination Parse(string destinationStr)
        {
            PublishDestination dest = new PublishDestination();
            // Only the first colon splits the string, so a location may hold colons:
            // "LOCAL_FOLDER:C:\out" gives LOCAL_FOLDER with location "C:\out".
            int colonIndex = destinationStr.IndexOf(':');
            if(colonIndex < 0)
            {
                throw new System.ArgumentException("Invalid destination!");
            }
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a TYPE member.
            dest.DestinationType = (TYPE)System.Enum.Parse(typeof(TYPE), destinationStr.Substring(0, colonIndex));
            dest.Location = destinationStr.Substring(colonIndex + 1);
            return dest;
        }
    }
}
