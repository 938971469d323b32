/*
 * Holds what an in-window modal shows: an icon, a heading, optional details, an optional extra
 * action and a Dismiss button wired to IModalHost. HasDetails and HasOptional are derived, so the
 * DetailsText and OptionalAction setters announce them alongside their own change.
 */
using System;
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class InWindowModalDialogViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Starts as Processing until a caller sets another icon.
        /// </summary>
        private DialogIconEnum iconEnum = DialogIconEnum.Processing;
        private bool showDismiss;
        private string headingText;
        private string detailsText;
        private readonly IModalHost modalHost;
        private MenuItemViewModel optionalAction;

        public DialogIconEnum Icon
        {
            get { return this.iconEnum; }
            set
            {
                if (this.iconEnum != value)
                {
                    this.iconEnum = value;
                    this.FirePropertyChanged("Icon");
                }
            }
        }

        public bool ShowDismiss
        {
            get { return this.showDismiss; }
            set
            {
                if (this.showDismiss != value)
                {
                    this.showDismiss = value;
                    this.FirePropertyChanged("ShowDismiss");
                }
            }
        }

        public string HeadingText
        {
            get { return this.headingText; }
            set
            {
                if (this.headingText != value)
                {
                    this.headingText = value;
                    this.FirePropertyChanged("HeadingText");
                }
            }
        }

        public string DetailsText
        {
            get { return this.detailsText; }
            set
            {
                if (this.detailsText != value)
                {
                    this.detailsText = value;
                    this.FirePropertyChanged("DetailsText");
                    // HasDetails has no field of its own, so it is announced here whenever the
                    // text changes; empty and null both count as no details.
                    this.FirePropertyChanged("HasDetails");
                }
            }
        }

        public bool HasDetails
        {
            get { return !string.IsNullOrEmpty(this.detailsText); }
        }

        public string DismissLabel { get { return "Dismiss"; } }

        /// <summary>
        /// A new command object is built on every read, and each one calls the host's DismissModal.
        /// </summary>
        public ActionCommand DismissModal { get { return new ActionCommand { Action = this.modalHost.DismissModal }; } }

        public MenuItemViewModel OptionalAction
        {
            get => this.optionalAction;
            set
            {
                if (this.optionalAction != value)
                {
                    this.optionalAction = value;
                    this.FirePropertyChanged("OptionalAction");
                    // Announced alongside because HasOptional is computed from this field.
                    this.FirePropertyChanged("HasOptional");
                }
            }
        }

        public bool HasOptional
        {
            get => this.optionalAction != null;
        }

        public InWindowModalDialogViewModel(IModalHost modalHost, MenuItemViewModel optionalAction = null)
        {
            this.modalHost = modalHost;
            // Goes through the setter: with the default null nothing is announced because the
            // field is already null, while a supplied action raises both notifications.
            this.OptionalAction = optionalAction;
        }
    }
}
