/*
 * The kind of chat content: text, audio, image or file.
 */
namespace ZendeRix.Models;

public enum ChatMessageType
{
    Text,
    Audio,
    Image,
    File
}
