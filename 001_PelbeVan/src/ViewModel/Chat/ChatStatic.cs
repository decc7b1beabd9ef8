/*
 * Holds one ChatVM instance shared app-wide through a read-only static property.
 */
namespace PelbeVan.ViewModel.Chat
{
    public static class ChatStatic
    {
        public static ChatVM _chatVM { get; } = new ChatVM();

    }
}
