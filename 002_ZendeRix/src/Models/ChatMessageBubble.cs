/*
 * Declares chat message content types, delivery statuses and directions; each defaults to its
 * first member.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.Kernel;

namespace ZendeRix.Models;

public enum ChatMessageType { Text, Audio, Image, File }
public enum ChatMessageStatus { Sending, Sent, Delivered, Failed }
public enum ChatMessageDirection { Sent, Received }
