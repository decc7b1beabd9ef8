using System;
using System.Collections.Generic;

namespace ZendeRix.cs;

/// <summary>
/// Value and ValueKind are both optional and never checked against each other.
/// </summary>
public sealed record NotificationItem(
    long                Id,
    string              Type,
    string              Category,
    string              Title,
    string              Message,
    double?             Value,
    string?             ValueKind,
    string              Severity,
    string              ClickAction,
    int                 ClickMenu,
    string?             ClickArgs,
    DateTime            RaisedAt,
    bool                IsRead);

/// <summary>
/// Count and Unread are stored apart from Items and are not computed from it here, so whoever
/// builds a group must keep them in step. Record equality compares Items by list reference, not by
/// contents.
/// </summary>
public sealed record NotificationGroup(
    string              Type,
    string              Category,
    int                 Count,
    int                 Unread,
    string              ClickAction,
    int                 ClickMenu,
    string?             ClickArgs,
    List<NotificationItem> Items);

/// <summary>
/// A with-expression copies the Groups reference, so both copies share one list.
/// </summary>
public sealed record NotificationFeed(
    List<NotificationGroup> Groups,
    int                     Total,
    int                     Unread);

/// <summary>
/// Tipologia + conteggio (totale e non letti) per la barra dei filtri del
/// centro notifiche: una pillola per ogni tipologia, col relativo contatore.
/// </summary>
public sealed record NotificationTypeCount(
    string              Type,
    string              Category,
    int                 Count,
    int                 Unread);

/// <summary>
/// Pagina a scorrimento: le notifiche della pagina, più il conteggio
/// delle notifiche per tipologia da mostrare nella barra dei filtri.
/// </summary>
public sealed record NotificationPage(
    List<NotificationItem>      Items,
    int                         Total,
    List<NotificationTypeCount> Types,
    int                         Unread);
