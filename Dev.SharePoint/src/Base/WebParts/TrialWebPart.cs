/*
 * Base web part that renders a fixed expiry message in place of its content once a trial period
 * has passed. Expired is worked out once per instance by GetExpiredValue. That method reads a
 * start date and its hash from the root web properties of the site collection, under key names
 * that Keys supplies. OnPreRender, Render and RenderControl all check Expired, so an expired part
 * skips both its prerender work and its normal output.
 */
using System;
using System.Web.UI;

using Dev.SharePoint.Utils.Security;
using Microsoft.SharePoint;

namespace Dev.SharePoint.Base.WebParts
{
	public abstract class TrialWebPart : WebPartBase
	{
		private const string TrialMessage = "<span style='color:red;'><strong>Your trial version has expired. To continue using the web part, please purchase the full version.</strong></span>";
		
		private PropertyKey _keys;
		/// <summary>
		/// Nullable so the expiry check runs on first access and the result is cached for the life
		/// of the instance.
		/// </summary>
		private bool? _expired;
		
		#region Constructors

		protected TrialWebPart() : base() { }

		#endregion

		#region Fields
		
		/// <summary>
		/// Trial length in days, added to the stored start date.
		/// </summary>
		private int _expirationTime = 10;
		private bool _isTrial = true;

		#endregion

		#region Properties

		protected int ExpirationTime
		{
			get
			{
				return _expirationTime;
			}
			set
			{
				_expirationTime = value;
			}
		}

		protected bool IsTrial
		{
			get
			{
				return _isTrial;
			}
			set
			{
				_isTrial = value;
			}
		}

		/// <summary>
		/// Created lazily from the type that GetWebPartType returns, then reused. Its DateKey and
		/// HashKey name the root web properties that GetExpiredValue reads.
		/// </summary>
		public PropertyKey Keys
		{
			get
			{
				if (_keys == null)
				{
					_keys = PropertyKey.CreateKey(GetWebPartType());
				}
				return _keys;
			}
		}

		public bool Expired
		{
			get
			{
				if (!_expired.HasValue)
				{
					_expired = GetExpiredValue();
				}
				return _expired.Value;
			}
		}

		#endregion

		#region Methods

		protected override void OnPreRender(EventArgs e)
		{
			EnsureChildControls();

			if (!ErrorState)
			{
				try
				{
					if (!Expired)
					{
						PreRenderWebPart();
					}
					else
					{
						// Drops the child controls so none of them render once the trial has
						// expired.
						Controls.Clear();
					}
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (!Expired)
			{
				base.Render(writer);
			}
			else
			{
				writer.Write(TrialMessage);
			}
		}

		/// <summary>
		/// Both Render and RenderControl are overridden so the message replaces the output
		/// whichever of them the page calls.
		/// </summary>
		public override void RenderControl(HtmlTextWriter writer)
		{
			if (!Expired)
			{
				base.RenderControl(writer);
			}
			else
			{
				writer.Write(TrialMessage);
			}
		}

		private bool GetExpiredValue()
		{
			// A part that is not a trial never expires and skips the property lookup.
			if (!_isTrial)
			{
				return false;
			}

			SPWeb rootWeb = SPContext.Current.Site.RootWeb;
			// A missing date or hash counts as expired. So does a hash mismatch or a date that
			// cannot be parsed.
			if (!rootWeb.Properties.ContainsKey(Keys.DateKey) || !rootWeb.Properties.ContainsKey(Keys.HashKey))
			{
				return true;
			}

			string startDate = rootWeb.Properties[Keys.DateKey];
			string hash = rootWeb.Properties[Keys.HashKey];

			// The stored date must match its stored hash, so changing the date property alone
			// makes the part expired.
			bool verified = Coder.VerifyHash(startDate, hash);
			if (!verified)
			{
				return true;
			}

			DateTime sDate;
			if (!DateTime.TryParse(startDate, out sDate))
			{
				return true;
			}

			// Example: with 10 days, the part expires from day 10 after the start date.
			// TimeSpan.Days truncates toward zero, so a difference of minus 12 hours already gives
			// 0 and counts as expired.
			TimeSpan difference = DateTime.Now.Subtract(sDate.AddDays(_expirationTime));
			return (difference.Days >= 0);
		}

		/// <summary>
		/// Overridable so a subclass can choose the type that the property keys are built from.
		/// </summary>
		protected virtual Type GetWebPartType()
		{
			return this.GetType();
		}

		#endregion
	}
}
