/*
 * Wraps a Ticket for a WinUI view, turning its raw fields into display text, colour brushes and a
 * visibility value. Each property is recomputed from the wrapped Ticket on every get, so nothing
 * is cached and no change notification is raised. The three status properties share one
 * case-insensitive mapping of OPEN, ANSWERED and CLOSED, each with a fallback for any other
 * status.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using PeldaRel.Services;

namespace PeldaRel.Views
{
    public class TicketViewModel
    {
        public Ticket Ticket { get; }
        
        public int Id => Ticket.Id;
        public string LastMessage => Ticket.LastMessage;
        
        public string StatusText 
        {
            get 
            {
                // Matching ignores case because the status is upper-cased first; an unknown status
                // is shown exactly as stored.
                return Ticket.Status.ToUpper() switch
                {
                    "OPEN" => "ОТКРЫТ",
                    "ANSWERED" => "ОТВЕТИЛИ",
                    "CLOSED" => "ЗАКРЫТ",
                    _ => Ticket.Status
                };
            }
        }
        
        public string DateFormatted 
        {
            get 
            {
                // TryParse uses the current culture, and text it cannot parse is returned
                // unchanged instead of throwing.
                if (DateTime.TryParse(Ticket.CreatedAt, out var date))
                {
                    return date.ToString("dd.MM.yyyy HH:mm");
                }
                return Ticket.CreatedAt;
            }
        }
        
        public SolidColorBrush StatusForegroundBrush 
        {
            get 
            {
                // These colours are opaque (alpha 255), and a new brush is created on every read.
                return Ticket.Status.ToUpper() switch
                {
                    "OPEN" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 48, 209, 88)),
                    "ANSWERED" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 10, 132, 255)),
                    "CLOSED" => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 134, 134, 139)),
                    _ => new SolidColorBrush(Colors.White)
                };
            }
        }
        
        public SolidColorBrush StatusBackgroundBrush 
        {
            get 
            {
                // Same RGB as the foreground but alpha 26 of 255, about 10% opacity, giving a
                // light tint; the fallback is white at alpha 21.
                return Ticket.Status.ToUpper() switch
                {
                    "OPEN" => new SolidColorBrush(Windows.UI.Color.FromArgb(26, 48, 209, 88)),
                    "ANSWERED" => new SolidColorBrush(Windows.UI.Color.FromArgb(26, 10, 132, 255)),
                    "CLOSED" => new SolidColorBrush(Windows.UI.Color.FromArgb(26, 134, 134, 139)),
                    _ => new SolidColorBrush(Windows.UI.Color.FromArgb(21, 255, 255, 255))
                };
            }
        }
        
        public string DisplayTitle 
        {
            get 
            {
                // Null and empty subjects both get the placeholder title.
                if (string.IsNullOrEmpty(Ticket.Subject))
                {
                    return "Обращение без темы";
                }
                return Ticket.Subject;
            }
        }
        
        public string ReasonText 
        {
            get 
            {
                // Null becomes an empty string, so a text binding never receives null.
                return Ticket.Reason ?? "";
            }
        }

        public Visibility HasReasonVisibility 
        {
            get 
            {
                // Collapsed rather than hidden, so a missing reason takes no layout space.
                if (string.IsNullOrEmpty(Ticket.Reason))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public TicketViewModel(Ticket ticket)
        {
            Ticket = ticket;
        }
    }
}
