/*
 * Builds the store's base SQLite schema. A constant script declares the tables, two indexes on
 * (job_id, document_id) pairs and seed rows for two single-row tables. EnsureBaseSchema appends an
 * expression index on correction_events and runs everything as one command inside one transaction.
 * Every statement is guarded by IF NOT EXISTS or INSERT OR IGNORE, so the method can run
 * repeatedly against a new or an existing database: it adds only what is absent and leaves
 * existing tables, indexes and seeded rows as they are. A failing statement leaves none of that
 * run's changes behind.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>The store's base tables, in their plainest working form: each table holds the columns
/// the store's own statements read and write, the keys their ON CONFLICT, OR IGNORE and OR REPLACE
/// clauses name or rely on (a row's identity as the statement's lookups, deletes and readers take
/// it), and a document's page rows going with its row (nothing else deletes them). The
/// tables, views, columns and per-document indexes that later versions added are made by their own
/// Ensure steps at startup.</summary>
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Most columns have no declared type, so SQLite gives them BLOB affinity, which converts
    /// nothing: each value keeps the storage class it was bound with, so text '1' and integer 1 are
    /// different values, including inside UNIQUE keys. Each UNIQUE clause becomes a unique index
    /// that SQLite checks on every write. SQLite counts NULLs as distinct, so rows with a NULL key
    /// column never collide, and tables with no UNIQUE clause, such as export_effects, accept
    /// duplicate rows. The batch_pages foreign key relies on UNIQUE (batch_id, document_id) in
    /// batch_documents as its parent key, and its ON DELETE CASCADE acts only on connections with
    /// foreign keys switched on.
    /// </summary>
    private const string BaseSchema = """
        CREATE TABLE IF NOT EXISTS acquisition_commits (
            acquisition_id,
            batch_id,
            committed_at,
            job_id,
            UNIQUE (acquisition_id)
        );
        CREATE TABLE IF NOT EXISTS acquisition_sources (
            acquisition_id,
            job_id,
            source_path,
            UNIQUE (acquisition_id, source_path)
        );
        CREATE TABLE IF NOT EXISTS acquisition_wave_holds (
            acquisition_id,
            consumed_source_count,
            job_id,
            UNIQUE (acquisition_id)
        );
        CREATE TABLE IF NOT EXISTS ai_review_attempts (
            attempted_at,
            batch_id,
            detail_json,
            document_id,
            job_id,
            outcome,
            UNIQUE (job_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS all_destinations (
            account_id,
            destination_id,
            enabled
        );
        CREATE TABLE IF NOT EXISTS batch_boundary_context (
            batch_id,
            page_json,
            page_number
        );
        CREATE TABLE IF NOT EXISTS batch_documents (
            batch_id,
            document_id,
            document_json,
            document_type,
            document_type_confidence,
            document_type_id,
            document_type_schema_version,
            document_type_source,
            document_type_verified,
            export_id,
            field_contract_signature,
            job_id,
            line_item_count,
            needs_review,
            needs_teaching,
            page_count,
            position,
            ready,
            revision DEFAULT 0,
            source_name,
            validation_error_count,
            workflow_state DEFAULT 'active',
            UNIQUE (batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS batch_pages (
            batch_id,
            boundary_confidence,
            boundary_reasons_json,
            document_id,
            document_position,
            dpi_x,
            dpi_y,
            page_number,
            page_position,
            pixel_height,
            pixel_width,
            preview_path,
            source_occurrence_id,
            source_page_number,
            source_path,
            starts_new_document,
            teaching_source_hash,
            FOREIGN KEY (batch_id, document_id) REFERENCES batch_documents (batch_id, document_id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS batches (
            batch_id,
            blank_pages_removed,
            completed_at,
            document_count,
            job_id,
            page_count,
            result_json,
            settled_schema_version,
            started_at,
            timings_json,
            warnings_json,
            UNIQUE (batch_id)
        );
        CREATE TABLE IF NOT EXISTS boundary_lesson_regroupings (
            applied_at,
            batch_id,
            candidate_id,
            decision_id,
            grouping_json,
            job_id,
            kind,
            outcome,
            outcome_at,
            regrouping_id,
            replaced_json
        );
        CREATE TABLE IF NOT EXISTS boundary_observations (
            batch_id,
            features_json,
            job_id,
            left_page_number,
            predicted_confidence,
            predicted_start,
            right_page_number,
            verification_source,
            verified_at,
            verified_start,
            UNIQUE (job_id, batch_id, right_page_number)
        );
        CREATE TABLE IF NOT EXISTS confirmation_review_rebases (
            batch_id,
            created_at,
            derivation_version,
            document_id,
            event_id,
            job_id,
            original_fingerprint,
            settled_fingerprint,
            UNIQUE (event_id)
        );
        CREATE TABLE IF NOT EXISTS content_central_canceled_proposal_intents (
            canceled_at,
            connection_id,
            intent_id,
            job_id,
            UNIQUE (intent_id)
        );
        CREATE TABLE IF NOT EXISTS content_central_idempotency_ledger (
            accepted_at,
            apply_idempotency_key,
            connection_id,
            job_id,
            remote_connection_id,
            server_instance_id,
            UNIQUE (server_instance_id, remote_connection_id, apply_idempotency_key)
        );
        CREATE TABLE IF NOT EXISTS content_central_pending_proposals (
            apply_accepted_at,
            apply_dispatch_count,
            apply_dispatch_lease_until,
            apply_dispatch_token,
            apply_error_code,
            apply_error_message,
            apply_idempotency_key,
            apply_operation_id,
            apply_outcome_known DEFAULT 0,
            apply_result_json,
            apply_state,
            connection_id,
            expires_at,
            job_id,
            plan_json,
            proposal_intent_id,
            source_destination_binding_json,
            source_filing_plan_json,
            source_job_fingerprint,
            source_provisioning_request_json,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS content_central_proposal_intents (
            connection_id,
            intent_id,
            job_id,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS content_central_provisioning_history (
            accepted_at,
            apply_accepted_at,
            apply_error_code,
            apply_error_message,
            apply_idempotency_key,
            apply_operation_id,
            apply_outcome_known,
            apply_result_json,
            apply_state,
            archived_at,
            committed_binding_id,
            committed_binding_revision,
            committed_settings_revision,
            connection_id,
            history_id,
            job_id,
            plan_json,
            resolution,
            source_destination_binding_json,
            source_filing_plan_json,
            source_job_fingerprint,
            source_provisioning_request_json
        );
        CREATE TABLE IF NOT EXISTS correction_events (
            after_json,
            batch_id,
            before_json,
            event_id,
            job_id,
            kind,
            metadata_json,
            occurred_at,
            target_id,
            UNIQUE (event_id)
        );
        CREATE TABLE IF NOT EXISTS credential_cleanup_queue (
            attempt_count DEFAULT 0,
            claimed_at,
            credential_reference,
            last_error,
            owner_claim_token,
            owner_process_id,
            owner_process_started_utc_ticks,
            queued_at,
            UNIQUE (credential_reference)
        );
        CREATE TABLE IF NOT EXISTS data_table_column_index (
            built_at,
            column_name,
            data_table_id,
            key_generation,
            value_kind,
            UNIQUE (data_table_id, column_name)
        );
        CREATE TABLE IF NOT EXISTS data_table_column_keys (
            code_confusion_key,
            code_exact_key,
            code_strict_key,
            column_name,
            data_table_id,
            name_confusion_key,
            name_exact_key,
            name_strict_key,
            raw_value,
            row_number,
            UNIQUE (data_table_id, column_name, row_number)
        );
        CREATE TABLE IF NOT EXISTS data_table_rows (
            data_table_id,
            row_number,
            values_json
        );
        CREATE TABLE IF NOT EXISTS data_tables (
            checksum,
            column_names_json,
            data_table_id,
            generation,
            job_id,
            name,
            row_count,
            source_file_name,
            uploaded_at,
            UNIQUE (data_table_id)
        );
        CREATE TABLE IF NOT EXISTS deleted_jobs (
            deleted_at,
            job_id,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS destination_connections (
            base_url,
            capability_json,
            connection_id,
            created_at,
            credential_reference,
            display_name,
            kind,
            last_failure_category,
            last_failure_code,
            last_failure_detail,
            last_failure_message,
            last_success_at,
            protocol_version,
            redacted_key_prefix,
            remote_connection_id,
            server_instance_id,
            updated_at,
            UNIQUE (connection_id)
        );
        CREATE TABLE IF NOT EXISTS document_captures (
            captured_on,
            document_id,
            job_id,
            recorded_at,
            source,
            UNIQUE (job_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS document_deletions (
            batch_id,
            deleted_at,
            deleted_by,
            document_id,
            job_id,
            kind_name,
            restored_at,
            shape_id,
            teaches
        );
        CREATE TABLE IF NOT EXISTS document_exports (
            artifacts_json,
            attempt_count,
            batch_id,
            destination_locator,
            document_id,
            export_id,
            failure_code,
            failure_message,
            frozen_at,
            job_id,
            local_package_path,
            purge_eligible_at,
            route,
            search_text,
            snapshot_json,
            state,
            updated_at,
            verified_at,
            UNIQUE (export_id)
        );
        CREATE TABLE IF NOT EXISTS document_type_observations (
            adapted_tags,
            batch_id,
            document_id,
            features_json,
            job_id,
            operator_protected,
            predicted_confidence,
            predicted_type,
            source_path,
            verification_source,
            verified_at,
            verified_type,
            UNIQUE (job_id, batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS document_type_removal_pending (
            batch_id,
            document_id,
            job_id,
            type_id,
            UNIQUE (job_id, batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS engine_migrations (
            completed_at,
            migration_key,
            UNIQUE (migration_key)
        );
        CREATE TABLE IF NOT EXISTS export_attempts (
            attempt_number,
            completed_at,
            detail,
            export_id,
            outcome,
            started_at,
            UNIQUE (export_id, attempt_number)
        );
        CREATE TABLE IF NOT EXISTS export_cleanup_queue (
            attempt_count,
            export_id,
            last_error,
            queued_at,
            snapshot_json
        );
        CREATE TABLE IF NOT EXISTS export_effects (
            attempt_count,
            connection_id_snapshot,
            created_at,
            destination_binding_id,
            effect_id,
            effect_kind,
            export_id,
            legacy_reserve_uncertain DEFAULT 0,
            operation_id,
            outcome_known,
            receipt_json,
            reconciliation_token,
            request_fingerprint,
            retry_after,
            safe_failure_code,
            state,
            updated_at
        );
        CREATE TABLE IF NOT EXISTS export_maintenance_queue (
            attempt_count,
            attention_code,
            created_at,
            due_at,
            export_id,
            kind,
            last_error,
            lease_expires_at,
            lease_token,
            next_attempt_at,
            quarantined_at,
            root_path,
            updated_at,
            work_id,
            UNIQUE (kind, export_id)
        );
        CREATE TABLE IF NOT EXISTS export_dispatch_state (
            job_id,
            last_attempt_at,
            last_scheduled_local_date,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS export_maintenance_state (
            next_kind,
            singleton_id INTEGER PRIMARY KEY CHECK (singleton_id = 1)
        );
        CREATE TABLE IF NOT EXISTS export_name_reservations (
            disambiguator,
            export_id,
            folder_key,
            job_id,
            preferred_key,
            reservation_scope_key,
            reserved_at,
            resolved_key
        );
        CREATE TABLE IF NOT EXISTS export_return_holds (
            batch_id,
            document_id,
            export_id,
            held_at,
            UNIQUE (batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS export_route_authorizations (
            area,
            authorized,
            evidence,
            job_id,
            judged,
            measured_at,
            reach,
            right_count,
            route,
            scope_id,
            wrong_count,
            UNIQUE (job_id, area, route, scope_id)
        );
        CREATE TABLE IF NOT EXISTS field_rule_search_state (
            document_type,
            field_name,
            job_id,
            state_json,
            updated_at,
            UNIQUE (job_id, document_type, field_name)
        );
        CREATE TABLE IF NOT EXISTS field_value_observations (
            batch_id,
            canonical_value,
            document_id,
            features_json,
            field_name,
            job_id,
            predicted_confidence,
            predicted_value,
            validation_status,
            verification_source,
            verified_at,
            verified_value,
            UNIQUE (job_id, batch_id, document_id, field_name)
        );
        CREATE TABLE IF NOT EXISTS inherited_confirmed_shapes (
            document_type,
            field_name,
            job_id,
            shape,
            UNIQUE (job_id, document_type, field_name, shape)
        );
        CREATE TABLE IF NOT EXISTS inherited_fast_reader_readings (
            answers,
            document_type,
            field_name,
            job_id,
            right_count,
            shape,
            source,
            UNIQUE (job_id, source, document_type, field_name, shape)
        );
        CREATE TABLE IF NOT EXISTS inherited_layout_field_maps (
            anchor,
            built_from,
            field_name,
            imported_at,
            job_id,
            layout_id,
            strategy,
            value_line_count,
            UNIQUE (job_id, layout_id, field_name)
        );
        CREATE TABLE IF NOT EXISTS inherited_layout_numeric_table_maps (
            amount_from_right,
            built_from_documents,
            evidence_json,
            footer_anchor,
            imported_at,
            job_id,
            layout_id,
            quantity_from_right,
            refused_rows,
            renderer_version,
            supporting_rows,
            unit_price_from_right,
            UNIQUE (job_id, layout_id)
        );
        CREATE TABLE IF NOT EXISTS inherited_layout_table_maps (
            built_from,
            description_separator,
            footer_anchor,
            header_anchor,
            header_variants,
            imported_at,
            job_id,
            layout_id,
            renderer_version,
            UNIQUE (job_id, layout_id)
        );
        CREATE TABLE IF NOT EXISTS inherited_layouts (
            distinguishing_json,
            document_type,
            family,
            has_contrast,
            imported_at,
            ink_json,
            job_id,
            layout_id,
            marks_json,
            member_types_json,
            origin_job,
            separating_json,
            UNIQUE (job_id, layout_id)
        );
        CREATE TABLE IF NOT EXISTS inherited_reader_comparisons (
            document_type,
            documents,
            field_name,
            heavy_only_right,
            heavy_right,
            heavy_wrong,
            job_id,
            layout_only_right,
            layout_right,
            layout_wrong,
            UNIQUE (job_id, document_type, field_name)
        );
        CREATE TABLE IF NOT EXISTS job_boundary_tuning (
            adopted_at,
            fitness_after,
            fitness_before,
            job_id,
            labels_measured,
            learned_profile_similarity,
            recurring_continuation_margin,
            recurring_continuation_similarity,
            recurring_start_margin,
            recurring_start_similarity,
            summary,
            UNIQUE (job_id, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_destination_bindings (
            batch_id,
            binding_id,
            binding_revision,
            completed_at,
            connection_id,
            created_at,
            destination_kind,
            filing_authority,
            job_id,
            remote_catalog_id,
            remote_catalog_name_snapshot,
            remote_delivery_schema_revision,
            remote_filing_revision_observed,
            schema_authority,
            server_instance_id,
            status,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS job_destination_field_bindings (
            binding_id,
            choices_json,
            decimal_places,
            deliver_value,
            is_line_item,
            line_item_order,
            local_document_type_id,
            local_field_id,
            maximum_length,
            multiple,
            remote_field_id,
            remote_type_snapshot,
            required,
            value_ownership
        );
        CREATE TABLE IF NOT EXISTS job_destination_type_bindings (
            binding_id,
            hold_reason,
            local_document_type_id,
            remote_document_type_id,
            remote_name_snapshot
        );
        CREATE TABLE IF NOT EXISTS job_destination_unsent_local_fields (
            binding_id,
            local_document_type_id,
            local_field_id
        );
        CREATE TABLE IF NOT EXISTS job_document_types (
            description,
            job_id,
            name,
            position,
            schema_version,
            semantic_id,
            status,
            type_id
        );
        CREATE TABLE IF NOT EXISTS job_export_settings (
            destination_binding_id,
            destination_kind,
            destination_root,
            enabled,
            exceptions_root,
            export_files,
            filing_plan_json,
            filing_plan_version,
            job_id,
            local_store_root,
            pdf_profile,
            retention_days,
            schedule_local_time,
            schedule_time_zone,
            settings_revision,
            trigger_mode,
            type_routes,
            updated_at
        );
        CREATE TABLE IF NOT EXISTS job_field_page_evidence (
            field_name,
            job_id,
            learned_at,
            ledger_stamp,
            prior_json,
            UNIQUE (job_id, field_name)
        );
        CREATE TABLE IF NOT EXISTS job_fields (
            barcode_symbology,
            barcode_value_prefix,
            default_value,
            description,
            field_id,
            format_example,
            job_id,
            kind,
            learned_from_count,
            lookups_json,
            multiple,
            name,
            position,
            read_barcode,
            read_text,
            required,
            semantic_id,
            shift_line_item_columns,
            type_id,
            value_pattern
        );
        CREATE TABLE IF NOT EXISTS job_imported_truth (
            batch_id,
            document_id,
            identity,
            imported_at,
            job_id,
            origin_json,
            origins_json,
            source_key,
            state,
            UNIQUE (job_id, identity)
        );
        CREATE TABLE IF NOT EXISTS job_imports (
            import_token,
            job_id,
            owner_process_id,
            owner_process_started_utc_ticks,
            started_at
        );
        CREATE TABLE IF NOT EXISTS job_junk_shape_tuning (
            adopted_at,
            answers_measured,
            evidence_json,
            held_back_after,
            held_back_before,
            job_id,
            marks_json,
            search_after,
            search_before,
            shape_id,
            state,
            summary
        );
        CREATE TABLE IF NOT EXISTS job_layout_reader_attempts (
            attempted_at,
            confirmed_documents,
            job_id,
            outcome,
            report_json
        );
        CREATE TABLE IF NOT EXISTS job_layout_reader_models (
            adopted_at,
            after_declined,
            after_right,
            after_wrong,
            before_declined,
            before_right,
            before_wrong,
            document_type,
            held_back_documents,
            job_id,
            model_directory,
            model_sha256,
            receipt_json,
            summary,
            training_documents,
            version
        );
        CREATE TABLE IF NOT EXISTS job_layout_reader_pending (
            document_type,
            fine_tune_id,
            job_id,
            model_json,
            pack_id,
            recorded_at,
            records_json,
            UNIQUE (job_id, document_type)
        );
        CREATE TABLE IF NOT EXISTS job_layout_tuning (
            adopted_at,
            consolidate,
            fitness_after,
            fitness_before,
            furniture,
            job_id,
            labels_measured,
            link_bar,
            margin,
            marks,
            score_floor,
            summary,
            type_floor,
            UNIQUE (job_id, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_learning_capability (
            evidence_key,
            job_id,
            report_json,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS job_learning_split (
            assigned_at,
            job_id,
            slice,
            source_key,
            UNIQUE (job_id, source_key)
        );
        CREATE TABLE IF NOT EXISTS job_list_agreement_tuning (
            adopted_at,
            answers_measured,
            confidence,
            document_type,
            field_name,
            job_id,
            mode,
            place_json,
            put_right,
            state,
            summary,
            turned_wrong,
            UNIQUE (job_id, document_type, field_name, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_list_on_page_tuning (
            adopted_at,
            confidence,
            document_type,
            field_name,
            furniture_json,
            answers_measured,
            fuzzy,
            job_id,
            pairs_json,
            place_json,
            put_right,
            reach,
            state,
            summary,
            swapped,
            UNIQUE (job_id, document_type, field_name, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_own_name_tuning (
            adopted_at,
            answers_measured,
            document_type,
            field_name,
            job_id,
            left_blank,
            next_best,
            next_confidence,
            pairs_json,
            put_right,
            state,
            summary,
            swapped,
            UNIQUE (job_id, document_type, field_name, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_schema_versions (
            created_at,
            definition_json,
            job_id,
            reason,
            schema_version
        );
        CREATE TABLE IF NOT EXISTS job_source_separation_tuning (
            adopted_at,
            evidence_json,
            files_measured,
            held_back_after,
            held_back_before,
            job_id,
            policy,
            search_after,
            search_before,
            source_kind,
            summary,
            UNIQUE (job_id, source_kind, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_template_origins (
            applied_at,
            file_name,
            job_id,
            origin_json,
            training_set_json,
            UNIQUE (job_id, applied_at)
        );
        CREATE TABLE IF NOT EXISTS job_type_evidence_tuning (
            adopted_at,
            answers_measured,
            document_type,
            field_name,
            job_id,
            other_changes,
            put_right,
            signal,
            state,
            summary,
            turned_wrong,
            UNIQUE (job_id, signal, document_type, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_type_tuning (
            adopted_at,
            coverage_floor,
            distinguishing_share,
            examples_needed,
            fitness_after,
            fitness_before,
            job_id,
            labels_measured,
            matching_cues_needed,
            stability_share,
            summary,
            winning_margin,
            UNIQUE (job_id, adopted_at)
        );
        CREATE TABLE IF NOT EXISTS job_work_cleanup_queue (
            attempt_count,
            batch_id,
            job_id,
            last_error,
            queued_at,
            UNIQUE (batch_id)
        );
        CREATE TABLE IF NOT EXISTS job_work_roots (
            claimed_at,
            job_id,
            owner_claim_token,
            owner_process_id,
            owner_process_started_utc_ticks,
            released_at,
            root_name,
            UNIQUE (root_name)
        );
        CREATE TABLE IF NOT EXISTS jobs (
            accent,
            bootstrap_mode,
            created_at,
            definition_json,
            description,
            job_id,
            name,
            schema_version,
            status,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS layout_field_maps (
            anchor,
            built_at,
            built_from,
            field_name,
            job_id,
            layout_id,
            strategy,
            value_line_count,
            UNIQUE (job_id, layout_id, field_name)
        );
        CREATE TABLE IF NOT EXISTS layout_index_cache (
            algorithm,
            base_key,
            built_at,
            confirmations_key,
            confirmed_json,
            deferred_json,
            document_count,
            full_built_at,
            full_confirmed_count,
            index_json,
            job_id,
            membership_mark,
            mode,
            publication_revision,
            rows_revision,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS layout_index_ink (
            grid,
            job_id,
            layout_id,
            position
        );
        CREATE TABLE IF NOT EXISTS layout_index_layouts (
            content_hash,
            entry_json,
            ink_ordinal,
            job_id,
            layout_id,
            ordinal
        );
        CREATE TABLE IF NOT EXISTS layout_index_members (
            job_id,
            layout_id,
            marks_json,
            slot
        );
        CREATE TABLE IF NOT EXISTS layout_learning_state (
            generation,
            job_id,
            last_error,
            maps_published_generation,
            maps_requested_generation,
            membership_published_generation,
            membership_requested_generation,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS layout_line_item_description_maps (
            built_at,
            built_from_documents,
            format_version,
            job_id,
            layout_id,
            map_json
        );
        CREATE TABLE IF NOT EXISTS layout_names (
            job_id,
            member_ids_json,
            name,
            name_id,
            named_at,
            source,
            UNIQUE (job_id, name_id)
        );
        CREATE TABLE IF NOT EXISTS layout_naming_state (
            job_id,
            own_organization,
            updated_at,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS layout_numeric_table_maps (
            amount_from_right,
            built_at,
            built_from_documents,
            evidence_json,
            footer_anchor,
            job_id,
            layout_id,
            quantity_from_right,
            refused_rows,
            renderer_version,
            supporting_rows,
            unit_price_from_right
        );
        CREATE TABLE IF NOT EXISTS layout_table_maps (
            built_at,
            built_from,
            description_separator,
            footer_anchor,
            header_anchor,
            header_variants,
            job_id,
            layout_id,
            renderer_version
        );
        CREATE TABLE IF NOT EXISTS layout_type_answers (
            answer_origin,
            answered_at,
            answered_count,
            answered_name,
            asked_count,
            job_id,
            layout_key,
            member_ids_json,
            named_kind_seal,
            naming_policy_version,
            UNIQUE (job_id, layout_key)
        );
        CREATE TABLE IF NOT EXISTS learning_barcode_final_sources (
            document_id,
            field_id,
            job_id,
            reservation_id,
            source_fingerprint
        );
        CREATE TABLE IF NOT EXISTS learning_barcode_reservations (
            candidate_json,
            completed_at,
            evidence_key,
            field_id,
            job_id,
            reservation_id,
            reserved_at,
            result_json,
            session_id
        );
        CREATE TABLE IF NOT EXISTS learning_boundary_improvement_uses (
            adopted_at,
            batch_id,
            document_id,
            job_id,
            page_number,
            source_page_number,
            source_path,
            starts_new_document,
            UNIQUE (job_id, batch_id, page_number)
        );
        CREATE TABLE IF NOT EXISTS learning_boundary_lesson_uses (
            adopted_at,
            batch_id,
            decision_id,
            document_id,
            job_id,
            page_number,
            source_page_number,
            source_path,
            starts_new_document
        );
        CREATE TABLE IF NOT EXISTS learning_field_experiments (
            document_type,
            evidence_key,
            experiment_id,
            field_name,
            instruction,
            job_id,
            reserved_at,
            session_id
        );
        CREATE TABLE IF NOT EXISTS learning_field_results (
            after_right,
            applied,
            before_right,
            document_type,
            evidence_key,
            field_name,
            job_id,
            judged,
            model_reads,
            outcome,
            plan_json,
            recorded_at,
            regressions,
            result_json,
            schema_key,
            session_id,
            UNIQUE (job_id, document_type, field_name, evidence_key, schema_key)
        );
        CREATE TABLE IF NOT EXISTS learning_field_validation_documents (
            document_id,
            document_type,
            experiment_id,
            field_name,
            job_id
        );
        CREATE TABLE IF NOT EXISTS learning_layout_improvement_uses (
            adopted_at,
            batch_id,
            document_id,
            document_type,
            job_id,
            layout_id
        );
        -- Made here, before EnsureLearningResetSchema makes it without the origin that its writers
        -- name ('reset' when unnamed, 'withdrawal', 'type-removal').
        CREATE TABLE IF NOT EXISTS learning_resets (
            reset_id TEXT PRIMARY KEY,
            job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
            type_id TEXT NOT NULL,
            scope TEXT NOT NULL CHECK(scope IN ('field','document-type','line-items')),
            field_id TEXT,
            created_at TEXT NOT NULL,
            scope_name TEXT NOT NULL,
            origin TEXT NOT NULL DEFAULT 'reset'
        );
        CREATE TABLE IF NOT EXISTS learning_session_checkpoints (
            area,
            checkpoint_number,
            recorded_at,
            session_id,
            status_json
        );
        CREATE TABLE IF NOT EXISTS learning_sessions (
            checkpoint_number,
            ended_at,
            failures DEFAULT 0,
            job_id,
            mode,
            owner_process_id,
            owner_started_ticks,
            refused DEFAULT 0,
            session_id,
            started_at,
            state,
            tried DEFAULT 0,
            updated_at
        );
        CREATE TABLE IF NOT EXISTS learning_table_checks (
            job_id,
            session_id,
            evidence_key,
            document_type,
            recorded_at,
            outcome,
            stage,
            documents_read,
            reader_calls,
            trials_json,
            UNIQUE (job_id, session_id, evidence_key, stage)
        );
        CREATE TABLE IF NOT EXISTS learning_class_priorities (
            session_id,
            acquisition_id,
            start_page,
            recorded_at,
            priorities_json,
            test_set_identity,
            document_type_id
        );
        CREATE TABLE IF NOT EXISTS learning_table_experiments (
            completed_at,
            document_type,
            evidence_key,
            experiment_id,
            job_id,
            layout_id,
            outcome,
            reader_invocations,
            reserved_at,
            result_json,
            rule_json,
            schema_key,
            session_id,
            source_key
        );
        CREATE TABLE IF NOT EXISTS learning_table_final_pages (
            column_experiment_id,
            document_id,
            job_id,
            page_fingerprint,
            repair_reservation_id
        );
        CREATE TABLE IF NOT EXISTS learning_table_routes (
            built_from,
            document_type,
            experiment_id,
            generation,
            job_id,
            layout_id,
            renderer_version,
            rule_json,
            schema_key,
            updated_at,
            UNIQUE (job_id, layout_id)
        );
        CREATE TABLE IF NOT EXISTS learning_table_searches (
            document_type,
            evidence_key,
            job_id,
            layout_id,
            outcome,
            recorded_at,
            result_json,
            schema_key,
            session_id,
            source_key,
            UNIQUE (job_id, document_type, layout_id, evidence_key, schema_key, source_key)
        );
        CREATE TABLE IF NOT EXISTS learning_table_validation_documents (
            document_id,
            document_type,
            experiment_id,
            job_id
        );
        CREATE TABLE IF NOT EXISTS learning_type_tuning_uses (
            adopted_at,
            batch_id,
            document_id,
            document_type,
            job_id,
            used_at,
            UNIQUE (job_id, batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS legacy_job_imports (
            job_id,
            manifest_json
        );
        CREATE TABLE IF NOT EXISTS legacy_learning_examples (
            document_type,
            example_id,
            job_id,
            page_json,
            result_json,
            training_type_id,
            UNIQUE (job_id, example_id)
        );
        CREATE TABLE IF NOT EXISTS lookup_rule_returns (
            column_name,
            field_id,
            field_name,
            position,
            rule_id
        );
        CREATE TABLE IF NOT EXISTS lookup_rules (
            created_at,
            data_table_id,
            find_column,
            job_id,
            match_ladder_json,
            name,
            rule_id,
            updated_at,
            UNIQUE (rule_id)
        );
        CREATE TABLE IF NOT EXISTS page_ink_cache (
            columns,
            grid,
            preview_path,
            rows,
            skew,
            updated_at,
            UNIQUE (preview_path, skew, columns, rows)
        );
        CREATE VIRTUAL TABLE IF NOT EXISTS page_search USING fts5(batch_id, document_id, job_id, page_number, page_text, source_name);
        CREATE TABLE IF NOT EXISTS page_search_mapped_batches (
            batch_id,
            job_id,
            UNIQUE (batch_id)
        );
        CREATE TABLE IF NOT EXISTS page_search_rowids (
            batch_id,
            document_id,
            job_id,
            search_rowid,
            UNIQUE (batch_id, document_id, search_rowid)
        );
        CREATE TABLE IF NOT EXISTS pending_pages (
            batch_id,
            page_number
        );
        CREATE TABLE IF NOT EXISTS rule_row_restores (
            amount,
            arithmetic_validated,
            batch_id,
            candidate_id,
            document_id,
            job_id,
            occurred_at,
            quantity,
            restore_id,
            row_number,
            unit_price
        );
        CREATE TABLE IF NOT EXISTS scalar_recipe_attempts (
            job_id
        );
        CREATE TABLE IF NOT EXISTS scalar_recipe_lessons (
            algorithm,
            field_contract,
            field_id,
            job_id,
            lesson_id,
            proof_json,
            published_at,
            recipe_json,
            reservation_id,
            scope_key,
            state,
            type_id
        );
        CREATE TABLE IF NOT EXISTS scalar_recipe_uses (
            batch_id,
            document_id,
            field_id,
            job_id,
            lesson_id,
            receipt_json,
            recorded_at,
            truth_revision,
            UNIQUE (job_id, batch_id, document_id, field_id)
        );
        CREATE TABLE IF NOT EXISTS searched_rules (
            document_type,
            field_name,
            job_id,
            ledger_version,
            report_json,
            rules_json,
            searched_at,
            UNIQUE (job_id, document_type, field_name)
        );
        CREATE TABLE IF NOT EXISTS suggestion_candidates (
            candidate_id,
            created_at,
            detail,
            estimated_precision,
            evidence_json,
            job_id,
            kind,
            named_kind_seal,
            naming_policy_version,
            payload_json,
            snoozed_until,
            status,
            suggestion_key,
            support_count,
            target_field_id,
            target_type_id,
            title,
            updated_at,
            UNIQUE (candidate_id),
            UNIQUE (job_id, suggestion_key)
        );
        CREATE TABLE IF NOT EXISTS suggestion_decisions (
            after_json,
            before_json,
            candidate_id,
            decision,
            decision_id,
            job_id,
            job_schema_version,
            occurred_at
        );
        CREATE TABLE IF NOT EXISTS suggestion_evidence_state (
            job_id,
            revision,
            UNIQUE (job_id)
        );
        CREATE TABLE IF NOT EXISTS table_prediction_observations (
            batch_id,
            document_id,
            field_contract,
            field_id,
            job_id,
            observed_at,
            observer_version,
            original_pages_json,
            page_evidence_hash,
            predicted_rows_json,
            schema_version,
            type_id,
            UNIQUE (job_id, batch_id, document_id)
        );
        CREATE TABLE IF NOT EXISTS wave_journal (
            acquisition_id,
            entry_key,
            job_id,
            kind,
            payload_json,
            written_at,
            UNIQUE (job_id, acquisition_id, kind, entry_key)
        );
        CREATE TABLE IF NOT EXISTS zaldaren_identity (
            installation_id,
            singleton_id INTEGER PRIMARY KEY CHECK (singleton_id = 1)
        );
        CREATE INDEX IF NOT EXISTS ix_batch_documents_job_identity_type ON batch_documents(job_id, document_id);
        CREATE INDEX IF NOT EXISTS ix_document_type_observations_job_document ON document_type_observations(job_id, document_id);
        INSERT OR IGNORE INTO export_maintenance_state(singleton_id, next_kind) VALUES (1, 'staging-cleanup');
        INSERT OR IGNORE INTO zaldaren_identity(singleton_id, installation_id) VALUES (1, lower(hex(randomblob(16))));
        """;

    /// <summary>Creates whatever base table or index is missing, in one transaction.</summary>
    private void EnsureBaseSchema()
    {
        // Opens a non-deferred transaction, so the write lock is taken at the start rather than at
        // the first CREATE. Every table, index and seed row this run makes then commits as one
        // unit. Another connection looking at the file sees the schema either as it was before
        // this run or complete, never half-built.
        using var transaction = _connection.BeginTransaction(deferred: false);
        // One command carries the whole script plus the appended index, so schema setup is a
        // single execution. Because this using declaration follows the transaction's, the command
        // is disposed first when the method exits, and the transaction is disposed after it; on an
        // exception, that later disposal is what rolls the transaction back.
        using var command = _connection.CreateCommand();
        // Enlists the command in the transaction opened above, so every statement in the script
        // runs inside it. All of them are then kept together by Commit or discarded together when
        // the uncommitted transaction is disposed.
        command.Transaction = transaction;
        // The correction index is on the document part of the target, the expression the
        // queries that name it compare.
        command.CommandText = BaseSchema + "CREATE INDEX IF NOT EXISTS ix_corrections_document_key ON correction_events("
            + CorrectionDocumentKey + ", job_id);";
        // Runs the statements in text order, so each index and seed INSERT follows the table it
        // names, and the appended correction index follows correction_events. The script's last
        // INSERT ends in a semicolon, and the raw literal's closing delimiter on its own line adds
        // no trailing text, so the concatenated CREATE INDEX parses as its own statement. The
        // page_search virtual table needs the FTS5 module in the SQLite build. If any statement
        // fails, the exception leaves the method before Commit, and disposal undoes what earlier
        // statements made.
        command.ExecuteNonQuery();
        // Makes this run's creations permanent together. The seed rows take effect only on the
        // first committed run: each singleton table's CHECK allows only primary key 1, so later
        // INSERT OR IGNORE statements meet that key and keep the stored row. For example,
        // randomblob(16) yields 16 bytes, hex turns them into 32 uppercase hexadecimal digits, and
        // lower makes installation_id a 32-character lowercase string that this method never
        // replaces afterwards. Likewise, next_kind starts as 'staging-cleanup' and is not reset
        // here once stored.
        transaction.Commit();
    }
}
