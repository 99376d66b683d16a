namespace BusinessApp.AppService.V2.DomainLogic.SiteTemplateActions
{
    // Describes the capabilities of a Noticeboard Creator
    public interface INoticeboardViewCreator
    {
        /// <summary>
        /// Creates a view on the channel that makes the channel look like a noticeboard. This will fail if no groups are
        /// associated with the Channel.
        /// </summary>
        /// <param name="channelId">The Id of the Channel to create the view on</param>
        void CreateNoticeboardView(int channelId);
    }
}
