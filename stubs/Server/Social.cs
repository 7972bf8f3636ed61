// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Social: gifts, mailbox, friends and allies, instant messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class SocialEndpoints
	{
		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["get_gifts"] = GetGifts;
			e["claim_gift"] = ClaimGift;
			e["get_mailbox"] = GetMailbox;
			e["read_mailbox_message"] = ReadMailboxMessage;
			e["discard_mailbox_message"] = DiscardMailboxMessage;
			e["get_friend_list"] = GetFriendList;
			e["send_ally_request"] = SendAllyRequest;
			e["answer_ally_request"] = AnswerAllyRequest;
			e["remove_ally"] = RemoveAlly;
			e["get_im_conversations"] = GetImConversations;
			e["get_im_messages"] = GetImMessages;
			e["send_im_message"] = SendImMessage;
			e["mark_im_conversation_read"] = MarkImConversationRead;
			e["block_im_conversation"] = BlockImConversation;
			e["delete_im_conversation"] = DeleteImConversation;
		}

		#region Gifts and mailbox

		static JsonObject GetGifts(Call c)
		{
			return new JsonObject {
				["gifts"] = State.Table(new[] { "gift_id", "item", "amount", "title" },
					c.A.Gifts.Select(g => new JsonArray(g.Id, g.Item, g.Amount, g.Title)))
			};
		}

		/// <summary>One gift (gift = id) or all of them; each grants its item times its amount.</summary>
		static JsonObject ClaimGift(Call c)
		{
			List<Gift> gifts = c.A.Gifts.ToList();
			if (c.Has("gift")) {
				long id = c.Long("gift");
				gifts = gifts.Where(g => g.Id == id).ToList();
				if (gifts.Count == 0)
					throw new GameError("object_not_found", "Gift not found");
			}
			foreach (Gift g in gifts) {
				c.S.Grant(c.A, g.Item, g.Amount);
				c.A.Gifts.Remove(g);
			}
			return c.S.Inventory(c.A);
		}

		static Mail FindMail(Call c)
		{
			int id = c.Int("id");
			Mail mail = c.A.Mailbox.FirstOrDefault(m => m.Id == id);
			if (mail == null)
				throw new GameError("object_not_found", "Message not found");
			return mail;
		}

		static JsonObject GetMailbox(Call c)
		{
			return new JsonObject {
				["mailbox_messages"] = State.Table(new[] { "id", "sender", "title", "body", "rewards", "sent_at", "read" },
					c.A.Mailbox.Select(m => new JsonArray(m.Id, m.Sender, m.Title, m.Body, State.Array(m.Rewards), m.SentAt, m.Read)))
			};
		}

		static JsonObject ReadMailboxMessage(Call c)
		{
			FindMail(c).Read = true;
			return new JsonObject();
		}

		/// <summary>Deleting a message claims its rewards.</summary>
		static JsonObject DiscardMailboxMessage(Call c)
		{
			Mail mail = FindMail(c);
			foreach (string prize in mail.Rewards)
				c.S.Grant(c.A, prize);
			c.A.Mailbox.Remove(mail);
			return c.S.Inventory(c.A);
		}

		#endregion

		#region Friends and allies

		static JsonObject GetFriendList(Call c)
		{
			State s = c.S;
			List<Account> friends = s.Accounts.Where(a => a != c.A && a.FacebookId != null && c.A.FacebookFriendIds.Contains(a.FacebookId) && !c.A.Allies.Contains(a.Id)).ToList();
			return new JsonObject {
				["user_search_code"] = c.A.SearchCode,
				["max_allies"] = State.I(s.LevelRow(c.A.Level), "max_allies"),
				["allies"] = s.UserTable(c.A.Allies.Select(s.ById).Where(a => a != null)),
				["facebook_friends"] = s.UserTable(friends),
				["ally_requests"] = s.UserTable(c.A.AllyRequests.Select(s.ById).Where(a => a != null))
			};
		}

		static void CheckMaxAllies(State s, Account a, string error)
		{
			if (a.Allies.Count >= State.I(s.LevelRow(a.Level), "max_allies"))
				throw new GameError(error, "The maximum number of allies is reached");
		}

		static void MakeAllies(Account a, Account b)
		{
			a.Allies.Add(b.Id);
			b.Allies.Add(a.Id);
			a.AllyRequests.Remove(b.Id);
			b.AllyRequests.Remove(a.Id);
		}

		/// <summary>
		/// By user id or by search code. Players who accept everybody (and players who had already
		/// asked us) become allies at once; others get a request to answer.
		/// </summary>
		static JsonObject SendAllyRequest(Call c)
		{
			State s = c.S;
			Account target = c.Str("code") != null ? s.Accounts.FirstOrDefault(a => a.SearchCode == c.Str("code")) : s.ById(c.Int("user"));
			if (target == null || target == c.A)
				throw new GameError("user_not_found", "No player with that code");
			if (c.A.Allies.Contains(target.Id))
				throw new GameError("already_ally", "Already an ally");
			if (target.AllyRequests.Contains(c.A.Id))
				throw new GameError("ally_request_not_allowed", "A request is already waiting");
			CheckMaxAllies(s, c.A, "max_allies_exceeded");
			if (target.AutoAcceptAllies || c.A.AllyRequests.Contains(target.Id)) {
				CheckMaxAllies(s, target, "max_allies_exceeded_for_source_user");
				MakeAllies(c.A, target);
			} else {
				target.AllyRequests.Add(c.A.Id);
			}
			return new JsonObject();
		}

		static JsonObject AnswerAllyRequest(Call c)
		{
			State s = c.S;
			int id = c.Int("user");
			if (!c.A.AllyRequests.Contains(id) || s.ById(id) == null)
				throw new GameError("ally_request_not_found", "No such ally request");
			if (c.Bool("accepted")) {
				CheckMaxAllies(s, c.A, "max_allies_exceeded");
				CheckMaxAllies(s, s.ById(id), "max_allies_exceeded_for_source_user");
				MakeAllies(c.A, s.ById(id));
			} else {
				c.A.AllyRequests.Remove(id);
			}
			return new JsonObject();
		}

		static JsonObject RemoveAlly(Call c)
		{
			Account other = c.S.ById(c.Int("user"));
			if (other == null || !c.A.Allies.Contains(other.Id))
				throw new GameError("user_not_found", "Not an ally");
			c.A.Allies.Remove(other.Id);
			other.Allies.Remove(c.A.Id);
			return new JsonObject();
		}

		#endregion

		#region Instant messages

		static IEnumerable<ImMessage> Messages(State s, Account a, int counterpart)
		{
			Conversation conv;
			long hidden = a.Conversations.TryGetValue(counterpart, out conv) ? conv.HiddenUpTo : 0;
			return s.ImMessages.Where(m => m.Id > hidden && !(m.Withheld && m.Recipient == a.Id) && ((m.Sender == a.Id && m.Recipient == counterpart) || (m.Sender == counterpart && m.Recipient == a.Id)));
		}

		static JsonObject ConversationJson(State s, Account a, int counterpart)
		{
			Conversation conv = a.Conversations[counterpart];
			ImMessage last = Messages(s, a, counterpart).LastOrDefault();
			Account other = s.ById(counterpart);
			return new JsonObject {
				["id"] = counterpart, ["name"] = other == null ? "" : other.Name, ["unread"] = conv.Unread,
				["blocked"] = conv.Blocked, ["updated_at"] = last == null ? 0 : last.Date
			};
		}

		static readonly string[] conversationFields = { "id", "name", "unread", "blocked", "updated_at" };

		static JsonObject MessageTable(IEnumerable<ImMessage> messages)
		{
			return State.Table(new[] { "id", "sender", "content", "date" }, messages.Select(m => new JsonArray(m.Id, m.Sender, m.Content, m.Date)));
		}

		static int MaxMessages(State s)
		{
			return State.I(s.Rules, "max_messages_per_conversation", 50);
		}

		static JsonObject GetImConversations(Call c)
		{
			State s = c.S;
			List<int> ids = c.A.Conversations.Keys.Where(id => Messages(s, c.A, id).Any()).ToList();
			return new JsonObject {
				["im_conversations"] = State.Table(conversationFields, ids.Select(id => {
					JsonObject o = ConversationJson(s, c.A, id);
					return new JsonArray(conversationFields.Select(f => o[f].DeepClone()).ToArray());
				})),
				["max_messages_per_conversation"] = MaxMessages(s)
			};
		}

		static Account Counterpart(Call c)
		{
			Account other = c.S.ById(c.Int("counterpart"));
			if (other == null || other == c.A)
				throw new GameError("user_not_found", "Player not found");
			if (!c.A.Conversations.ContainsKey(other.Id))
				c.A.Conversations[other.Id] = new Conversation();
			return other;
		}

		static JsonObject GetImMessages(Call c)
		{
			Account other = Counterpart(c);
			List<ImMessage> messages = Messages(c.S, c.A, other.Id).ToList();
			return new JsonObject {
				["conversation"] = ConversationJson(c.S, c.A, other.Id),
				["im_messages"] = MessageTable(messages.Skip(Math.Max(0, messages.Count - MaxMessages(c.S))))
			};
		}

		/// <summary>The message is stored for both; to a player who blocked the sender it is taken and kept for the sender only.</summary>
		static JsonObject SendImMessage(Call c)
		{
			State s = c.S;
			Account to = s.ById(c.Int("recipient"));
			string content = c.Str("content");
			if (to == null || to == c.A)
				throw new GameError("user_not_found", "Player not found");
			if (string.IsNullOrEmpty(content))
				throw new GameError("invalid_parameter", "Empty message");
			s.SendIm(c.A.Id, to, content);
			return new JsonObject { ["im_messages"] = MessageTable(new[] { s.ImMessages.Last() }) };
		}

		static JsonObject MarkImConversationRead(Call c)
		{
			Account other = c.S.ById(c.Int("counterpart"));
			if (other == null)
				throw new GameError("user_not_found", "Player not found");
			Conversation conv;
			if (!c.A.Conversations.TryGetValue(other.Id, out conv))
				throw new GameError("object_not_found", "Conversation not found");
			conv.Unread = false;
			return new JsonObject { ["conversation"] = ConversationJson(c.S, c.A, other.Id) };
		}

		static JsonObject BlockImConversation(Call c)
		{
			Account other = Counterpart(c);
			c.A.Conversations[other.Id].Blocked = c.Bool("block");
			JsonObject conversation = ConversationJson(c.S, c.A, other.Id);
			conversation["messages"] = GetImMessages(c)["im_messages"].DeepClone();
			return new JsonObject { ["conversation"] = conversation };
		}

		/// <summary>Hides the messages so far (for this player only), blocking too when asked.</summary>
		static JsonObject DeleteImConversation(Call c)
		{
			Account other = Counterpart(c);
			Conversation conv = c.A.Conversations[other.Id];
			conv.HiddenUpTo = c.S.ImMessages.Count == 0 ? 0 : c.S.ImMessages.Max(m => m.Id);
			conv.Unread = false;
			conv.Blocked = c.Bool("block");
			return new JsonObject();
		}

		#endregion
	}
}
